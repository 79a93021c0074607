/*
 * Command-line example: it connects to the trade server at the address and port given as the first
 * two arguments, then logs on with the user and password given as the next two. It prints each
 * return code and disconnects.
 */
using System.Runtime.InteropServices;
using static Module1;

unsafe
{
	void* handle = LANNEBEX_CreateTrade(null);
	EES_TradeSvrInfo server;
	copy_api_str(server.m_remoteTradeIp, 16ul, Ansi(args[0]));
	server.m_remoteTradeTCPPort = ushort.Parse(args[1]);
	uint token = 0u;
	// Starts at 6 so the loop runs. The loop retries every 100 ms, up to 50 times, until
	// GetMaxToken returns a code other than 6.
	int result = 6;
	Console.WriteLine($"ConnServer {LANNEBEX_ConnServer(handle, &server, false)}, UserLogon {LANNEBEX_UserLogon(handle, Ansi(args[2]), Ansi(args[3]), null, null)}");
	for (int i = 0; i < 50 && result == 6; i = i + 1)
	{
		sleep_milliseconds(100);
		result = LANNEBEX_GetMaxToken(handle, &token);
	}
	Console.WriteLine($"GetMaxToken {result}, token {token}");
	Console.WriteLine($"DisConnServer {LANNEBEX_DisConnServer(handle)}, DestroyTrade {LANNEBEX_DestroyTrade(handle)}");

	sbyte* Ansi(string text)
	{
		return (sbyte*)Marshal.StringToHGlobalAnsi(text);
	}
}
