/*
 * Holds the user agent string, an optional UDP size warning threshold and the text encoding, ASCII
 * by default; the copy constructor copies all three.
 */
using System;namespace EvleRio.Network{ public class NetworkSettings{ 
 					public string UserAgent="EvleRioing Sockets"; 
 					public int? Debug_WarnUDPSize=null; 
 					public System.Text.Encoding Encoding=System.Text.Encoding.ASCII; 
 					public NetworkSettings(){} 
 					public NetworkSettings(NetworkSettings toCopy){ 
 						UserAgent=toCopy.UserAgent; 
 						Debug_WarnUDPSize=toCopy.Debug_WarnUDPSize; 
 						Encoding=toCopy.Encoding; 
 					} 
 } 
} 
