/// <summary>
/// Summary description for MonoBal.
/// </summary>

using System ;
using System.IO ;
using System.Text.RegularExpressions ;
using System.Net.Sockets ;
using System.Net ;
using System.Text ;
using System.Collections ;


namespace Dorvafen
{
	public class MonoBal {
		int inChunks;
		int outChunks;


		// Constructor
		public MonoBal(){
			// Just informational variables
			inChunks = 0;
			outChunks = 0;
		}






		// Main listing thread
		private void Run() {
			IPAddress ipAddress = IPAddress.Parse("127.0.0.1");
			// Listens on loopback only; each accepted socket gets its own handler, and this loop
			// never returns.
			TcpListener tcpPort = new TcpListener(ipAddress, 65000);
			tcpPort.Start();

			for(;;) {
				Socket ourSock = tcpPort.AcceptSocket();
				if(ourSock.Connected) {
					ClientHandler ch = new ClientHandler(ourSock);
					ch.StartRead();
				}
			}
			
		}
	
	
	
	
	
		//
		// Class to handle responding to one client
		//
	
		private class ClientHandler {
			private enum ClientState {
				ReadingHeaders, // Block reading http headers
				ReadingRest, // Reading rest of data, not blocking
				Writing, // Only writing __already read__ bytes to client
			}
			
			//
			// Class variables:
			//
			private byte[] buffer;   // stores data in it for sending
			                         // to/from client/proxy
			                         // This is a pointer into inQ/outQ

			// Client-side information
			private Socket cSock;                    // Client's socket
			private UsefulStream cUS;                // Stream with buffer functions
			private NetworkStream cNS;               // Client's NetworkStream for
			                                         // nonblocking ops
			private Encoding encISO;                 // Encoding for reading from client

			private const int BufferSize = 4096;
			private const int MaxHeaders = 4096;

			// Sizes of stuff read from client
			private string clientRequest = "";
			private int clientRead = 0; // amount read from client for socket
			private int clientWriting = 0; // have we read all the client request?
			
			private Queue inQ;
			private Queue outQ;
			
			private string clientMethod;
			private string clientURI;
			private string clientHTTPVer;
			
			private AsyncCallback clientReadCallback;

			// Server-side stuff
	
			// Store the request in a separate bytes[]
			//   Assume the request is always  ISO-8859-1 encoded
			private byte[] requestBytes;
			
			// Store headers as strings (and hash where necessary)
			private bool headersRead = false;
			
			// Holds the info for the currently written request.
			
			// The current socket object to our proxied server
			private NetworkStream pNS;
			private Socket pSock;
	
			// Read and write buffers
			private byte[] proxyWriteBuf;
			private byte[] proxyReadBuf;

	
			// Constructor
			public ClientHandler(Socket socketForClient)
			{
				cSock = socketForClient;
				cUS = new UsefulStream(socketForClient);
				cNS = new NetworkStream(cSock);
	
				encISO = Encoding.GetEncoding("ISO-8859-1");
	
				// Initialize the queues
				inQ = Queue.Synchronized(new Queue());
				outQ = Queue.Synchronized(new Queue());
			}
	
			// Initial Start of reading request
			public void StartRead()
			{
				cUS.BeginGetLine(new AsyncCallback(OnGetRequestLine), 0, null);
			}
			
			private void OnGetRequestLine(IAsyncResult ar)
			{
				string reqLine = cUS.EndGetLine();

				if(reqLine == null)
				{
					// Client went away before sending a request line
					this.Close();
					return;
				}
	
				// Note that if there were no headers specified, ? could be null
				Regex rx = new Regex(
					@"^(?<method>\w+) " +
					@"(?<uri>(?:\*|(?:/\S*?)))" +
					@"(?: HTTP/(?<ver>\d+\.\d+))?" +
					@"\r?\n?$");
				
				Match mat = rx.Match(reqLine);
				
				if(!mat.Success)
				{
					// Oops, invalid request!
					this.Close();
				} else {
					clientRequest = reqLine;
					clientMethod = mat.Groups["method"].ToString();
					clientURI = mat.Groups["uri"].ToString();
					clientHTTPVer = mat.Groups["ver"].ToString();
					
					// Next, read the rest of the HTTP headers
					cUS.BeginGetLine(new AsyncCallback(OnGetHeader), 0, null);
				}
			}
			
			private void OnGetHeader(IAsyncResult ar)
			{
				string headerLine = cUS.EndGetLine();
				
				if(headerLine == null)
				{
					// Off, so we must be a bad http client
					this.Close();
				} else {
					// clientRequest holds the request line plus every header line with its line
					// ending, so the limit counts those bytes as well.
					clientRequest += headerLine;

					if(clientRequest.Length > MaxHeaders)
					{
						// The http headers are too big!
						this.Close();
					} else {
						// A line holding only its terminator is the blank line that ends the
						// headers.
						if(headerLine == "\n" ||
							headerLine == "\r\n") { // Client has read all the headers!
							headersRead = true;
							
							this.ProxyConnect(); // Ask to connect to a proxy host
						}
						else{
							// Read the next header
							cUS.BeginGetLine(new AsyncCallback(OnGetHeader), 0, null);
						}
					}
				}
			}
		
		
			// We now know where to connect, and have the request headers
			// from the client
			private void ProxyConnect ()
			{
				// MONOBAL_BACKEND (host:port) can point us at another server
				IPEndPoint ipEp = IPEndPoint.Parse(Environment.GetEnvironmentVariable("MONOBAL_BACKEND") ?? "10.1.0.2:80");
				pSock = new Socket(ipEp.AddressFamily,
					SocketType.Stream, ProtocolType.Tcp);
				
				// Note the 'BeginConnect' call here.
				// we must check that we're connected, before
				// doing actual work
				pSock.BeginConnect(ipEp, new AsyncCallback(ProxyConnected), pSock);
			}
			
			private void ProxyConnected(IAsyncResult ar)
			{
				if(!(pSock.Connected))
				{
					// Couldn't connect to the proxy server
					// return a 500, and close the client?
					Console.WriteLine("Proxy connect errro!");
					this.Close();
				} else {
					// Successfully connected to the proxy server.
					// Create a networkstream object for the read
					pNS = new NetworkStream(pSock);
				
					// Got the request!  Parse it!
					// A byte array for it, with any body read along with it
					// Good enough?
					byte[] byteRequest = encISO.GetBytes(clientRequest + cUS.GetRest(encISO));
						
					// Write
					this.ProxyWrite(byteRequest);
				}
			}
			
			private void onProxyWrite(IAsyncResult ar)
			{
				// Proxy says that our write bytes were sent!
				// Complete this write
				try {
					pNS.EndWrite(ar);
				}catch{
					// Backend went away under our write,
					// which our read sees once it is open
					if(proxyReadBuf == null) {
						this.Close();
					}
					return;
				}
				
				// No need for this write buffer anymore
				proxyWriteBuf = null;
				
				// And open up a reading, the first time through
				if(proxyReadBuf == null) {
					this.ProxyReadMore();
				}
				
				// Then pass on whatever else the client sends
				this.ClientReadMore();
			}
			
			private void ClientReadMore()
			{
				buffer = new byte[BufferSize];
				try {
					cNS.BeginRead(buffer, 0, BufferSize, new AsyncCallback(onClientRead), null);
				}catch{
					// We were closed, so stop reading
				}
			}
			
			private void onClientRead(IAsyncResult ar)
			{
				try {
					clientRead = cNS.EndRead(ar);
				}catch{
					// We were closed under this read
					return;
				}
				
				// Nothing more from the client once it reads 0
				if(clientRead > 0) {
					// Shrinking to the bytes actually read lets ProxyWrite send buf.Length bytes.
					Array.Resize(ref buffer, clientRead);
					this.ProxyWrite(buffer);
				}
			}
			
			private void ProxyReadMore()
			{
				// Create and toss away a new read
				proxyReadBuf = new byte[BufferSize];
				try {
					pNS.BeginRead(proxyReadBuf, 0, BufferSize, new AsyncCallback(onProxyRead), null);
				}catch{
					// We were closed, so stop reading
				}
			}
			
			private void onProxyRead(IAsyncResult ar)
			{
				int incomingBytes;
				try {
					incomingBytes = pNS.EndRead(ar);
				}catch{
					// We were closed under this read, or the backend broke off
					if(cNS != null) {
						this.Close();
					}
					return;
				}
				
				if(incomingBytes == 0) { // EOF
					// done - backend server closed, so close connection.
					pNS.Close();
					if ( pSock.Connected ) { pSock.Close(); }
					pSock = null;
					pNS = null;
					// Mark that the server is done and to close
					outQ.Enqueue(new Chunk(0, null));
				} else {
					// Add this chunk to the queue
					outQ.Enqueue(new Chunk(incomingBytes, proxyReadBuf));
				}
				
				// Push any client writes
				this.ClientPush();
				
				// As long as we are still going, read more
				if(incomingBytes > 0){
					this.ProxyReadMore();
				}
			}

			// Writing back to the proxy
			private void ProxyWrite(byte[] buf){
				if(buf != null) {
					if(buf != proxyWriteBuf)
					{
						proxyWriteBuf = buf;
					}

					try {
						pNS.BeginWrite(proxyWriteBuf, 0, proxyWriteBuf.Length, new AsyncCallback(onProxyWrite), null);
					}catch{
						// Backend is done, so stop writing
					}
				}
			}

			// Client Write Callback, same as v1
			private void onClientWrite(IAsyncResult ar)
			{
				try {
					cNS.EndWrite(ar);
				}catch{
					Console.WriteLine("Client died or something");
					this.Close();
					return;
				}
				
				// Clearing the flag before pushing lets the next queued chunk go out.
				clientWriting = 0;
				
				this.ClientPush();
			}

			// Write the next chunk to the client, one write at a time
			private void ClientPush()
			{
				Chunk chunk;
				// The check and the dequeue run under one lock because backend-read and
				// client-write callbacks can call this on different threads; it keeps one client
				// write in flight and preserves chunk order.
				lock(outQ.SyncRoot) {
					if(clientWriting != 0 || outQ.Count == 0) {
						return;
					}
					chunk = (Chunk)outQ.Dequeue();
					clientWriting = 1;
				}
				
				if(chunk.Size == 0) {
					// Backend server is done, so are we
					this.Close();
				} else {
					cNS.BeginWrite(chunk.Buf, 0, chunk.Size, new AsyncCallback(onClientWrite), null);
				}
			}

			// Simple close everything
			private void Close()
			{
				// Try to close everyone
				try {
					cNS.Close();
					cNS = null;
					cUS.Close(); // does socket and NetworkStream
					cUS = null;
				}catch {
					// just do this is case anything bad happened

					Console.Write("exception closing socket?");
				}
				
				// Just to be sure
				if(pSock != null && pSock.Connected)
				{
					pSock.Close();
				}
				pSock = null;
				// no nothing else we can do
			}
		}

		
		// Read and write buffer structure
		private struct Chunk {
			public int Size;
			public byte[] Buf;

			public Chunk(int size, byte[] buf)
			{
				Size = size;
				Buf = buf;
			}
		}

	
	
		//
		// Basic begin method
		//
		public static void Main() {
			MonoBal bal = new MonoBal();
			bal.Run();
	}
}

	class UsefulStream
	{
		NetworkStream ns;
		Socket sock;
		byte[] buf;
		int pos = 0;
		int size = 0;
		int BufferSize = 4096;
		
		// Asynchronous stuff
		AsyncCallback readCallback;
		AsyncCallback onGotLine;
		AsyncCallback onTimeOut; // unused for now
		bool wantingLine;
		bool eof;
		string gotLine; // what we last gave them
		Encoding lineEnc = Encoding.ASCII; // Assumed to be a subset of whatever we're converting to system encoding with
		
		public UsefulStream(Socket sock)
		{
			// Create the network stream
			this.sock = sock;
			ns = new NetworkStream(sock);
		
			// Create the buffer
			buf = new byte[BufferSize];
			
			// Setup asynchronous callbacks
			readCallback = new AsyncCallback(OnRead);
			eof = false;
		}
		
		public void Close()
		{
			// Badda bing, badda boom
			ns.Close();
			ns = null;
			sock.Close();
			sock = null;
		}
		
		// For people who probably don't need to use this
		public void SetEncoder(Encoding en)
		{
			lineEnc = en;
		}
		
		public void BeginGetLine(AsyncCallback onGotLine,
			int msTimeOut, AsyncCallback onTimeOut)
		{
			this.onGotLine = onGotLine;
			this.onTimeOut = onTimeOut;

			// Check if there are any lines we can read from the cache
			this.checkForLine();
		}
		
		// Done reading a line
		public string EndGetLine()
		{
			// Clearing this stops a later OnRead from delivering a line nobody asked for.
			wantingLine = false;
			return gotLine;
		}
		
		// Hand over what was read past the last line
		public string GetRest(Encoding en)
		{
			// Bytes already buffered past the headers (such as the start of a body) are handed
			// over and marked consumed, so they are forwarded before raw reads on the client
			// stream begin.
			string rest = en.GetString(buf, pos, size - pos);
			pos = size;
			return rest;
		}
		
		
		private void ReadMore()
		{
			if(eof) {
				return;
			}
			// Offsets are rewound only once every buffered byte is consumed; otherwise new data is
			// appended after size so a partial line stays contiguous.
			if(pos > 0 && pos == size)
			{
				size = 0;
				pos = 0;
			}

			ns.BeginRead(buf, size, BufferSize - size,
				readCallback, null);
		}
		
		private void OnRead(IAsyncResult ar)
		{
			int readSize;
			try {
				readSize = ns.EndRead(ar);
			}catch{
				// Reset under us, same as the end
				readSize = 0;
			}
			
			if(readSize == 0){
				eof = true;
			}
			
			size += readSize;
			
			if(wantingLine) {
				// This prevents recursion of lines
				this.checkForLine();
			}
		}
		
		private void checkForLine()
		{
			wantingLine = true;
			
			// Find the nearest \n in the buffer
			int foundAt = -1;
			
			// Scans only the unconsumed bytes [pos, size) for '\n' (byte 10); a bare '\r' never
			// ends a line.
			for(int i = pos; i < size; i++)
			{
				if(buf[i] == 10) {
					foundAt = i;
					break;
				}
			}
			
			if(foundAt == -1) {
				if(eof) {
					// No more!  We're done!
					gotLine = null;
					onGotLine(null);
				} else {
					// Try to read more!
					this.ReadMore();
				}
			} else {
				// Found a line
				gotLine = lineEnc.GetString(buf, pos, foundAt - pos + 1);
				
				// Tell it where the position is
				pos = foundAt + 1;
				
				// and BAM!
				onGotLine(null);
			}
		}
	}
}
