using System.Linq; using System.Text; using System.Threading.Tasks; using System.Collections.Generic; using EvleRio.Network.Helpers;namespace EvleRio.Network.Server{ public static class ServerConnectionExt{ 
 					public static void SendText(this IServerConnection conn,string message,bool closeAfterSend=false){ 
 						// Text is encoded with the connection's Settings.Encoding, which
 						// NetworkSettings sets to ASCII by default.
 						conn.SendData(conn.Settings.Encoding.GetBytes(message),closeAfterSend); 
 					} 

 					/// <summary> 
 					/// Sends a command packet with a string payload. 
 					/// </summary> 
 					/// <param name="command"></param> 
 					/// <param name="message"></param> 
 			public static void SendTextCmd(this IServerConnection conn,int command,string message){ 
 				// Pack2 turns both the command and the byte array into strings, with the command
 				// as the first entry.
 				conn.SendData(NetPack.Pack2(command,conn.Settings.Encoding.GetBytes(message)),false); 
 			} 

 					/// <summary> 
 					/// Sends a command packet with a byte payload. 
 					/// </summary> 
 					/// <param name="command"></param> 
 					/// <param name="data"></param> 
 			public static void SendDataCmd(this IServerConnection conn,int command,byte[] data){ 
 				conn.SendData(NetPack.Pack2(command,data),false); 
 			} 

 			public static void SendDataCmdMulti(this IServerConnection conn,int command,params object[] toPack) 
 		{ 
 			// The command is put first so that the receiver's first Pack2 entry is always the
 			// command.
 			object[] args=new object[toPack.Length+1]; 
 			args[0]=command; 
 			System.Array.Copy(toPack,0,args,1,toPack.Length); 
 			conn.SendData(NetPack.Pack2(args),false); 
 		} 
 } 
} 
