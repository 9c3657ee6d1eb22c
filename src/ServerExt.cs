/*
 * Adds helpers for any IServer. One packs a command and its arguments once with Pack2 and sends
 * them to every client; the other two find a client by username.
 */
using System.Linq; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Collections.Generic; using System; using EvleRio.Network.Helpers;namespace EvleRio.Network.Server{ 
 	public static class ServerExt{ 

 		public static void BroadcastCmdMulti<T>(this IServer<T> server,int command,bool closeAfterSend=false,params object[] toPack) 
 			where T:IServerConnection{ 
 			object[] args=new object[toPack.Length+1]; 
 			args[0]=command; 
 			System.Array.Copy(toPack,0,args,1,toPack.Length); 
 			// Packing once before the loop gives every client the same bytes, with the command as
 			// the first entry.
 			byte[] data=NetPack.Pack2(args); 
 			if(server.Settings.Server_UseParallelQueueing){ 
 				server.ForEachClientParallel((c)=>{ 
 					if(c.Value.IsActive()){ 
 						c.Value.SendData(data,closeAfterSend); 
 					} 
 				}); 
 			}else{ 
 				server.ForEachClient((c)=>{ 
 					server.SendToClient(c.Key,data,closeAfterSend); 
 				}); 
 			} 
 		} 

 		public static long IndexOfClientByName<T>(this IServer<T> server,string user,StringComparison comparison=StringComparison.OrdinalIgnoreCase) 
 			where T:IServerConnection{ 
 				// ForEachClientFunc stops at the first non-zero result, so 0 means no match and
 				// becomes -1. A TCPServerConnection that is not connected is skipped.
 				long val=server.ForEachClientFunc((c)=>{if(typeof(T)!=typeof(TCPServerConnection) || (c.Value as TCPServerConnection).Connected){if(c.Value.Username.Equals(user,comparison)){return c.Key;}} return 0; }); 
 				if(val==0){return -1;} 
 				return val; 
 			} 
 			public static T ClientByName<T>(this IServer<T> server,string user,StringComparison comparison=StringComparison.OrdinalIgnoreCase) 
 				where T:IServerConnection{ 
 					// Yields the first matching connected client, or default(T) when none matches.
 					return server.ForEachClientFunc((a)=>{ if(typeof(T)==typeof(TCPServerConnection) && !(a.Value as TCPServerConnection).Connected){return default(T);} if(a.Value.Username.Equals(user,comparison)){return a.Value;} return default(T);}); 
 				} 
 } 
} 
