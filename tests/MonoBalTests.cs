/*
 * Tests a TCP relay, MonoBal, from outside: the class starts its Main once, and each test opens
 * its own loopback listener as backend and points MONOBAL_BACKEND at it before connecting to port
 * 65000. Send writes one request and gathers every byte until the relay closes, so an empty result
 * means the connection ended with no answer. The failure tests break one connection, then rerun
 * RelaysRequestAndWholeAnswer to show that later connections still work.
 */
using System ;
using System.IO ;
using System.Net ;
using System.Net.Sockets ;
using System.Text ;
using System.Threading ;
using System.Threading.Tasks ;
using Xunit ;

namespace Dorvafen
{
	// MonoBal started by its own Main, on 127.0.0.1:65000, in front of
	// a backend of the test's own that MONOBAL_BACKEND points at
	public class MonoBalTests
	{
		/// <summary>
		/// A static constructor runs once, before the class is first used, so every test shares one
		/// relay; the background thread does not keep the test process alive.
		/// </summary>
		static MonoBalTests()
		{
			new Thread(MonoBal.Main) { IsBackground = true }.Start();
		}

		static TcpListener Backend()
		{
			// Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
			TcpListener backend = new TcpListener(IPAddress.Loopback, 0);
			backend.Start();
			Environment.SetEnvironmentVariable("MONOBAL_BACKEND",
				"127.0.0.1:" + ((IPEndPoint)backend.LocalEndpoint).Port);
			return backend;
		}

		static TcpClient Client()
		{
			// Retries up to 50 times at 100 ms, about five seconds, while the relay may not be
			// listening yet; after that the filter is false and the SocketException escapes.
			for(int tries = 0; ; tries++) {
				try {
					return new TcpClient("127.0.0.1", 65000) { ReceiveTimeout = 10000, SendTimeout = 10000 };
				} catch(SocketException) when (tries < 50) {
					Thread.Sleep(100); // still starting
				}
			}
		}

		// Everything MonoBal answers to the request, up to its close
		static byte[] Send(string request)
		{
			using TcpClient client = Client();
			NetworkStream ns = client.GetStream();
			ns.Write(Encoding.Latin1.GetBytes(request));
			MemoryStream got = new MemoryStream();
			try {
				// Reads until the relay closes, and the 10-second receive timeout turns a hang
				// into a failure.
				ns.CopyTo(got);
			} catch(IOException e) when (e.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionReset }) {
				// closed with our request unread
			}
			return got.ToArray();
		}

		[Fact]
		public async Task RelaysRequestAndWholeAnswer()
		{
			TcpListener backend = Backend();
			byte[] answer = new byte[10000];
			// A fixed seed gives the same 10000 bytes every run, more than one 4096-byte read.
			new Random(1).NextBytes(answer);
			Task<string> served = Task.Run(() => {
				using Socket s = backend.AcceptSocket();
				string got = "";
				byte[] buf = new byte[4096];
				// Stops at the blank line ending the headers, so the header must arrive whole and
				// unchanged.
				while(!got.EndsWith("\r\n\r\n")) {
					got += Encoding.ASCII.GetString(buf, 0, s.Receive(buf));
				}
				s.Send(answer);
				return got;
			});
			string request = "GET /somefile HTTP/1.0\r\nHost: 127.0.0.1\r\n\r\n";
			Assert.Equal(answer, Send(request));
			Assert.Equal(request, await served);
			backend.Stop();
		}

		[Fact]
		public async Task RelaysRequestBody()
		{
			TcpListener backend = Backend();
			string request = "POST /form HTTP/1.0\r\nContent-Length: 10000\r\n\r\n";
			for(int i = 0; i < 10000; i++) {
				// Body bytes cycle through 0 to 255, e.g. i = 300 gives 44; Latin1 maps each char
				// to one byte, so strings compare byte for byte.
				request += (char)(i % 256);
			}
			Task<string> served = Task.Run(() => {
				using Socket s = backend.AcceptSocket();
				string got = "";
				byte[] buf = new byte[4096];
				while(got.Length < request.Length) {
					got += Encoding.Latin1.GetString(buf, 0, s.Receive(buf));
				}
				s.Send(new byte[] { 1 });
				return got;
			});
			Assert.Equal(new byte[] { 1 }, Send(request));
			Assert.Equal(request, await served);
			backend.Stop();
		}

		[Fact]
		public void RefusedRequestsNeverReachTheBackend()
		{
			TcpListener backend = Backend();
			using(TcpClient client = Client()) {
				client.GetStream().Write(Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\n"));
				client.Client.Close(0); // hangs up with a reset
			}
			// A target without a leading slash, then a header line over 5000 bytes.
			Assert.Empty(Send("GET nowhere HTTP/1.0\r\n\r\n"));
			Assert.Empty(Send("GET / HTTP/1.0\r\n" + new string('x', 5000) + "\r\n\r\n"));
			// Pending is false if no connection is waiting at the backend.
			Assert.False(backend.Pending());
			backend.Stop();
		}

		[Fact]
		public async Task UnreachableBackendEndsOnlyThatConnection()
		{
			// With the port freed, the relay's connection attempt is refused.
			Backend().Stop(); // nothing listens there now
			Assert.Empty(Send("GET / HTTP/1.0\r\n\r\n"));
			await RelaysRequestAndWholeAnswer();
		}

		[Fact]
		public async Task BackendBreakingOffEndsOnlyThatConnection()
		{
			TcpListener backend = Backend();
			Task breakOff = Task.Run(() => {
				// Two accepts: the GET, then the POST.
				for(int i = 0; i < 2; i++) {
					using Socket s = backend.AcceptSocket();
					s.Receive(new byte[100]);
					Thread.Sleep(500); // MonoBal is left writing any body
					s.LingerState = new LingerOption(true, 0); // then gets a reset
				}
			});
			Assert.Empty(Send("GET / HTTP/1.0\r\n\r\n"));
			using(TcpClient client = Client()) {
				NetworkStream ns = client.GetStream();
				ns.Write(Encoding.ASCII.GetBytes("POST / HTTP/1.0\r\n\r\n"));
				try {
					for(;;) {
						// Keeps writing until the relay drops the connection.
						ns.Write(new byte[65536]);
					}
				} catch(IOException) {
					// MonoBal dropped us
				}
			}
			await breakOff;
			backend.Stop();
			await RelaysRequestAndWholeAnswer();
		}

		[Fact]
		public async Task ClientHangingUpMidAnswerEndsOnlyThatConnection()
		{
			TcpListener backend = Backend();
			Task flood = Task.Run(() => {
				using Socket s = backend.AcceptSocket();
				try {
					for(int i = 0; i < 10000; i++) {
						// 10000 sends of 64 KiB, about 655 MB, far beyond what the client reads.
						s.Send(new byte[65536]);
					}
				} catch(SocketException) {
					// MonoBal dropped us
				}
			});
			using(TcpClient client = Client()) {
				client.GetStream().Write(Encoding.ASCII.GetBytes("GET /huge.bin HTTP/1.0\r\n\r\n"));
				// Reads 1000 bytes, then disposes the client mid-answer.
				client.GetStream().ReadExactly(new byte[1000]);
			}
			await flood;
			backend.Stop();
			await RelaysRequestAndWholeAnswer();
		}
	}
}
