using System; using System.Threading; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks; using EvleRio.Network.Helpers;namespace EvleRio.Network.Server{ 
 	/// <summary>
 	/// CurrentClients is keyed by client ID, and every access to it in this class is made under
 	/// ClientLock.
 	/// </summary>
 	public abstract class NetworkServer<TServerConnection>:IServer<TServerConnection>,IDisposable where TServerConnection:IServerConnection{ 
 		/// <summary> 
 		/// The next client ID 
 		/// </summary> 
 		private long nextClientID; 
 		protected Dictionary<long,TServerConnection> CurrentClients{get; private set;} 
 		/// <summary> 
 		/// Object used for locking the server. 
 		/// </summary> 
 		protected object ClientLock; 
 		 		protected NetworkServer(){ 
 			CurrentClients=new Dictionary<long,TServerConnection>(); 
 			nextClientID=1;ClientLock=new object(); 
 		} 
 		/// <summary> 
 		/// Returns the next Client ID which you should save in the client wrapper. 
 		/// </summary> 
 		/// <returns></returns> 
 		protected long GetNextClientID(){ 
 			lock(ClientLock){ 
 				 				// IDs start at 1 and increase. The value from before the increment
 				 				// is returned, and the lock gives concurrent callers distinct IDs.
 				 				nextClientID++;return nextClientID-1; 
 			} 
 		} 
 		/// <summary> 
 		/// Returns the quantity of clients connected. 
 		/// </summary> 
 		/// <returns></returns> 
 		public int GetActiveClientCount(){ 
 			lock(ClientLock){ 
 				return CurrentClients.Where(x=>x.Value.IsActive()).Count(); 
 			} 
 		} 
 		/// <summary> 
 		/// Returns the total clients managed by the server, active or not. 
 		/// </summary> 
 		/// <returns></returns> 
 		public int GetClientCount(){ 
 			lock(ClientLock){ 
 				return CurrentClients.Count; 
 			} 
 		} 
 		/// <summary> 
 		/// Returns the index of the underlying connection object in the list of connections managed by the server. 
 		/// Returns -1 if invalid. 
 		/// </summary> 
 		/// <param name="conn"></param> 
 		/// <returns></returns> 
 		public long IndexOfClient(IServerConnection conn){ 
 			// Returns the dictionary key rather than a position. Since IDs start at 1, -1 never
 			// matches a real client.
 			lock(ClientLock)foreach(var con in CurrentClients)if(con.Value.Equals(conn)){return con.Key;} 
 			return -1; 
 		} 
 		/// <summary> 
 		/// Starts the server manager and initializes the required resources. 
 		/// </summary> 
 		public virtual void StartServer(){ 
 			// Restarting replaces the dictionary and resets the counter, so IDs handed out earlier
 			// can be issued again.
 			lock(ClientLock){				 				nextClientID=1;CurrentClients=new Dictionary<long,TServerConnection>(); 
 			} 
 		} 
 		#region Public Methods
 		/// <summary> 
 		/// Sends a string message to all managed clients. 
 		/// </summary> 
 		/// <param name="message"></param> 
 		/// <param name="closeAfterSend"></param> 
 		public void Broadcast(string message,bool closeAfterSend=false){ 
 			lock(ClientLock){ 
 				 				// ForEachClientParallel takes ClientLock again on this thread,
 				 				// which works because Monitor locks are reentrant.
 				 				if(Settings.Server_UseParallelQueueing){ 
 					ForEachClientParallel((c)=>{ 
 						if(c.Value.IsActive()){ 
 							c.Value.SendText(message,closeAfterSend); 
 						} 
 					}); 
 				}else{ 
 					 					// SendToClient re-enters ClientLock on the same thread
 					 					// while the keys are enumerated.
 					 					foreach(long key in CurrentClients.Keys)SendToClient(key,message,closeAfterSend); 
 				} 
 			} 
 		} 
 		/// <summary> 
 		/// Sends a byte message to all managed clients. 
 		/// </summary> 
 		/// <param name="messageBytes"></param> 
 		/// <param name="closeAfterSend"></param> 
 		public void Broadcast(byte[] messageBytes,bool closeAfterSend=false){ 
 			 			// Here the parallel branch gets the lock inside ForEachClientParallel, and
 			 			// only the sequential branch locks in this method.
 			 			if(Settings.Server_UseParallelQueueing){ 
 				ForEachClientParallel((c)=>{ 
 					if(c.Value.IsActive()){ 
 						c.Value.SendData(messageBytes,closeAfterSend); 
 					} 
 				}); 
 			}else{ 
 				lock(ClientLock){ 
 					foreach(long key in CurrentClients.Keys)SendToClient(key,messageBytes,closeAfterSend); 
 				} 
 			} 
 		} 
 		/// <summary> 
 		/// Sends a message to the specified client id. 
 		/// </summary> 
 		/// <param name="clientID">The client ID to send the message to.</param> 
 		/// <param name="message">The message to send the client.</param> 
 		public void SendToClient(long clientID,string message,bool closeAfterSend=false){ 
 			TServerConnection client; 
 			lock(ClientLock){ 
 				// The indexer throws KeyNotFoundException for an unknown ID. The send happens
 				// after the lock is released, so a slow send does not hold up other callers.
 				client=CurrentClients[clientID]; 
 			} 
 			if(client.IsActive()){ 
 				client.SendText(message,closeAfterSend); 
 			} 
 		} 
 		/// <summary> 
 		/// Sends a byte message to the specified client id. 
 		/// </summary> 
 		/// <param name="clientID">The client ID to send the message to.</param> 
 		/// <param name="messageBytes">The message to send the client.</param> 
 		public void SendToClient(long clientID,byte[] messageBytes,bool closeAfterSend=false){ 
 			TServerConnection client; 
 			lock(ClientLock){ 
 				client=CurrentClients[clientID]; 
 			} 
 			if(client.IsActive()){ 
 				client.SendData(messageBytes,closeAfterSend); 
 			} 
 		} 
 		#endregion
 		#region Protected Methods
 		/// <summary> 
 		/// Raises the MessageReceived event. 
 		/// </summary> 
 		/// <param name="conn"></param> 
 		/// <param name="message"></param> 
 		/// <param name="offset"></param> 
 		/// <param name="count"></param> 
 		protected void RaiseMessageReceived(IServerConnection conn,byte[] message,int offset,int count){ 
 			// The delegate is copied to a local so that an unsubscribe between the null check and
 			// the call cannot leave it null.
 			var te=MessageReceived; 
 			if(te!=null)te(conn,message,offset,count); 
 		} 
 		/// <summary> 
 		/// Raises the ClientConnected event. 
 		/// </summary> 
 		/// <param name="newClientConn"></param> 
 		protected void RaiseClientConnected(IServerConnection newClientConn){ 
 			var te=ClientConnected; 
 			if(te!=null)te(newClientConn); 
 		} 
 		#endregion
 		#region Public Method Helpers
 		/// <summary> 
 		/// Enumerates every client thread utilizing the CurrentClients object, locking the server in the process. 
 		/// </summary> 
 		/// <param name="action"></param> 
 		public void ForEachClient(Action<KeyValuePair<long,TServerConnection>> action){ 
 			lock(ClientLock){ 
 				foreach(var g in CurrentClients){ 
 					action(g); 
 				} 
 			} 
 		} 
 		/// <summary> 
 		/// Enumerates every client thread utilizing the CurrentClients object, locking the server in the process. 
 		/// Each action is ran on its own thread. 
 		/// </summary> 
 		/// <param name="action"></param> 
 		public void ForEachClientParallel(Action<KeyValuePair<long,TServerConnection>> action){ 
 			lock(ClientLock){ 
 				// The calling thread holds ClientLock until every parallel action has finished.
 				Parallel.ForEach(CurrentClients,(a)=>{ 
 					action(a); 
 				}); 
 			} 
 		} 
 		/// <summary> 
 		/// Enumerates every client thread and invokes the action. Actions can remove the connection from the server.
 		/// If the connection is removed, the function will return true, false otherwise.
 		/// Example: Close() on the connection proceeded by foreachclientdelete  (true)
 		/// </summary> 
 		/// <param name="action"></param> 
 		/// <returns></returns> 
 		public bool ForEachClientDelete(Func<KeyValuePair<long,TServerConnection>,bool> action){ 
 			lock(ClientLock){ 
 				foreach(var g in CurrentClients){ 
 					if(action(g)){ 
 						// Returning right after Remove avoids continuing an enumerator over a
 						// modified dictionary, so only the first match is removed.
 						CurrentClients.Remove(g.Key); 
 						return true; 
 					} 
 				} 
 				return false; 
 			} 
 		} 
 		/// <summary>
 		/// Returns the first result that is neither null nor default(TReturn), or default(TReturn)
 		/// when there is no such result.
 		/// </summary>
 		public TReturn ForEachClientFunc<TReturn>(Func<KeyValuePair<long,TServerConnection>,TReturn> action){ 
 			TReturn result=default(TReturn); 
 			lock(ClientLock){ 
 				foreach(var g in CurrentClients){ 
 					result=action(g); 
 					if(result!=null && !result.Equals(default(TReturn)))break; 
 				} 
 				return result; 
 			} 
 		} 
 		#endregion
 		/// <summary> 
 		/// Determines whether or not the given connection resides within the CurrentClients list 
 		/// </summary> 
 		/// <param name="conn"></param> 
 		/// <returns></returns> 
 		public bool ContainsClient(TServerConnection conn){ 
 			lock(ClientLock){ 
 				return CurrentClients.ContainsValue(conn); 
 			} 
 		} 
 		/// <summary> 
 		/// Determines whether or not the given connection key resides within the CurrentClients list 
 		/// </summary> 
 		/// <param name="connId"></param> 
 		/// <returns></returns> 
 		public bool ContainsClientKey(long connId){ 
 			lock(ClientLock){ 
 				return CurrentClients.ContainsKey(connId); 
 			} 
 		} 
 		/// <summary> 
 		/// Returns a connection from its ID. 
 		/// </summary> 
 		/// <param name="connId"></param> 
 		/// <returns></returns> 
 		public TServerConnection GetClientByID(long connId){ 
 			lock(ClientLock){ 
 				return CurrentClients[connId]; 
 			} 
 		} 
 		#region Public Events
 		/// <summary> 
 		/// Event which occurs when a message is sent to the server. 
 		/// </summary> 
 		public event ServerMessageReceived MessageReceived; 
 		/// <summary> 
 		/// Event which occurs whenever a client connects to the server. 
 		/// </summary> 
 		public event ClientConnected ClientConnected; 
 		public abstract void Dispose(); 
 		#endregion
 		public abstract ServerSettings Settings{get;} 
 		/// <summary> 
 		/// Event which is called when a client attempts to connect to the server. Return true to accept the client, false otherwise.
 		/// </summary> 
 		public AllowClientConnection AllowConnection{get;set;} 
 	} 
} 
