/*
 * xUnit tests in two groups. HelperTests checks pure helpers (price8 conversion, timestamp
 * splitting, hash sizing and id range checks) without a network. TradeTests drives the LANNEBEX_
 * API against a Python trade server, started as a child process on its own port for each test and
 * killed by Dispose. The Connect and Logon helpers retry because the server and the receive thread
 * answer asynchronously.
 */
using DRADELIX.TOOLS;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;
using static Module1;

public unsafe class HelperTests
{
	[Fact]
	public void Price8RoundTrip()
	{
		price8 price;
		// The third value is expected to come back as 0, not 0.000009.
		Assert.Equal((12.3456, -7.5, 0d), (Price8ToDouble(Price8FromDouble(&price, 12.3456)), Price8ToDouble(Price8FromDouble(&price, -7.5)), Price8ToDouble(Price8FromDouble(&price, 0.000009))));
	}

	[Fact]
	public void TimestampToTm()
	{
		tm time;
		uint ns;
		// 1709214330123456789 ns is expected to give 13:45:30 on day 29, month index 1, year index
		// 124, weekday 4 and day-of-year 59, with 123456789 ns left over.
		ConvertTimestamp(null, 1709214330123456789ul, &time, &ns);
		Assert.Equal(new[] { 30, 45, 13, 29, 1, 124, 4, 59, 123456789 }, new[] { time.tm_sec, time.tm_min, time.tm_hour, time.tm_mday, time.tm_mon, time.tm_year, time.tm_wday, time.tm_yday, (int)ns });
	}

	[Fact]
	public void HashTableAndIdChecks()
	{
		kx table = default;
		kx.iterator it;
		// Asking for 5 buckets is expected to give 8, and an empty table's begin iterator is null.
		Assert.True(ReserveHashSize(&table, 5ul) && table.size == 8ul);
		Assert.True(GetHashBegin(&table, &it)->current == null);
		// Keys of 128 characters pass and 129 fail; the hash of -5 is expected to be 5.
		Assert.Equal((true, false, 5ul), (IsKeyLengthValid(null, TradeTests.Ansi(new string('k', 128))), IsKeyLengthValid(null, TradeTests.Ansi(new string('k', 129))), HashLongKey(null, -5L)));
		// Valid exchange ids are expected to run from 100 to 108 inclusive.
		Assert.Equal((true, true, false, false), (exchange_id_check(100), exchange_id_check(108), exchange_id_check(99), exchange_id_check(109)));
	}
}

public unsafe class TradeTests : IDisposable
{
	List<Process> servers = new();

	public void Dispose()
	{
		servers.ForEach(server => server.Kill());
	}

	internal static sbyte* Ansi(string text)
	{
		return (sbyte*)Marshal.StringToHGlobalAnsi(text);
	}

	/// <summary>
	/// The process is tracked so that Dispose kills it even when an assertion fails.
	/// </summary>
	Process Serve(int port)
	{
		servers.Add(Process.Start("python3", $"\"{AppContext.BaseDirectory}../../../../stubs/trade_server.py\" {port} alice:secret:7:1000:100:50"));
		return servers[^1];
	}

	static int Connect(void* handle, int port, int tries = 50)
	{
		EES_TradeSvrInfo server;
		copy_api_str(server.m_remoteTradeIp, 16ul, Ansi("127.0.0.1"));
		server.m_remoteTradeTCPPort = (ushort)port;
		int result = 1;
		// Retries every 100 ms while the server may still be starting. It returns the last result,
		// so a single try against a closed port yields the failure code.
		for (int i = 0; i < tries && result != 0; i = i + 1)
		{
			Thread.Sleep(100);
			result = LANNEBEX_ConnServer(handle, &server, false);
		}
		return result;
	}

	static int Logon(void* handle, string password, uint* token)
	{
		int result = LANNEBEX_UserLogon(handle, Ansi("alice"), Ansi(password), null, null);
		// After a successful send, waits up to 2 s while GetMaxToken still returns 6, then reports
		// its final code. A send error is returned as it is.
		for (int i = 0; i < 20 && result == 0 && LANNEBEX_GetMaxToken(handle, token) == 6; i = i + 1)
		{
			Thread.Sleep(100);
		}
		return result == 0 ? LANNEBEX_GetMaxToken(handle, token) : result;
	}

	[Fact]
	public void TradeJob()
	{
		Serve(17101);
		void* handle = LANNEBEX_CreateTrade((void*)42);
		uint token;
		Assert.Equal(0, Connect(handle, 17101));
		Assert.Equal(0, Logon(handle, "secret", &token));
		Assert.True(token == 1000u && LANNEBEX_GetUserParam(handle) == (void*)42);
		// Limits can only be lowered. 101 orders and 0 cancels fail with 16, and lowering to 90
		// and 40 succeeds. After that, 100 orders exceeds the new limit.
		Assert.Equal((16, 16, 0, 16), (LANNEBEX_ChangeFCParam(handle, 101u, 50u), LANNEBEX_ChangeFCParam(handle, 100u, 0u), LANNEBEX_ChangeFCParam(handle, 90u, 40u), LANNEBEX_ChangeFCParam(handle, 100u, 40u)));
		Assert.Equal(0, LANNEBEX_DisConnServer(handle));
		// After DisConnServer, a logon is expected to fail with 7.
		Assert.Equal(7, Logon(handle, "secret", &token));
		Assert.Equal(0, LANNEBEX_DestroyTrade(handle));
	}

	[Fact]
	public void TradeRefusals()
	{
		Serve(17102);
		void* handle = LANNEBEX_CreateTrade(null);
		uint token;
		// A null handle gives 8.
		Assert.Equal(8, LANNEBEX_GetMaxToken(null, &token));
		Assert.Equal(1, Connect(handle, 17199, 1));
		Assert.Equal(0, Connect(handle, 17102));
		// Disconnecting a client that never connected succeeds.
		Assert.Equal((0, 1), (LANNEBEX_DisConnServer(LANNEBEX_CreateTrade(null)), ecr));
		// A blank password is refused locally with 10. A wrong one passes that check, but
		// GetMaxToken stays at 6.
		Assert.Equal(10, Logon(handle, " ", &token));
		Assert.Equal(6, Logon(handle, "wrong", &token));
		LANNEBEX_DestroyTrade(handle);
	}

	[Fact]
	public void AutoReconnect()
	{
		Process server = Serve(17103);
		void* again = LANNEBEX_CreateTrade(null);
		void* once = LANNEBEX_CreateTrade(null);
		uint token;
		// Only again reconnects after the server restarts. once stays disconnected, so its logon
		// gives 7.
		LANNEBEX_SetAutoReconnect(again, true);
		Assert.Equal(0, Connect(again, 17103) + Connect(once, 17103));
		server.Kill();
		server.WaitForExit();
		Serve(17103);
		int result = 7;
		// Polls for up to 4 s, long enough for the once-a-second reconnect attempts.
		for (int i = 0; i < 40 && result != 0; i = i + 1)
		{
			Thread.Sleep(100);
			result = Logon(again, "secret", &token);
		}
		Assert.Equal((0, 7), (result, Logon(once, "secret", &token)));
		LANNEBEX_DestroyTrade(again);
		LANNEBEX_DestroyTrade(once);
	}

	[Fact]
	public void AsyncReceiveMode()
	{
		Serve(17104);
		void* handle = LANNEBEX_CreateTrade(null);
		uint token;
		// Must come before Connect, because ConnServer creates the queue and second thread only
		// when async mode is already on.
		LANNEBEX_SetAsyncReceiveMode(handle);
		Assert.Equal(0, Connect(handle, 17104));
		Assert.Equal((0, 1000u), (Logon(handle, "secret", &token), token));
		LANNEBEX_DestroyTrade(handle);
	}

	[Fact]
	public void HeartBeat()
	{
		Serve(17105);
		void* handle = LANNEBEX_CreateTrade(null);
		long* timestamps = stackalloc long[16];
		int count = 16;
		// A 100 ms wait makes idle polls time out often, so a second of idling is expected to
		// record at least five increasing stamps.
		LANNEBEX_SetMaxWaitTime(handle, 100);
		Assert.Equal(0, Connect(handle, 17105));
		Thread.Sleep(1000);
		LANNEBEX_GetTimestamps(handle, timestamps, &count);
		Assert.True(count >= 5 && timestamps[0] < timestamps[count - 1]);
		LANNEBEX_DestroyTrade(handle);
	}

	[Fact]
	public void LocalLog()
	{
		Serve(17106);
		string file = Directory.CreateTempSubdirectory().FullName + "/EESTraderApi.log";
		void* handle = LANNEBEX_CreateTrade(null);
		uint token;
		LANNEBEX_SetLogDir(handle, Ansi(Path.GetDirectoryName(file)));
		// A file path is expected to be ignored, leaving the directory set by the previous call.
		LANNEBEX_SetLogDir(handle, Ansi(file));
		LANNEBEX_SetLoggerSwitch(handle, true);
		Assert.Equal(0, Connect(handle, 17106));
		Assert.Equal(0, Logon(handle, "secret", &token));
		LANNEBEX_LoggerFlush(handle);
		string text = File.ReadAllText(file);
		// Expects exactly these three lines in order, each prefixed by a timestamp.
		Assert.Matches("^\\S+ connected\\n\\S+ logon sent\\n\\S+ logon accepted\\n$", text);
		LANNEBEX_SetLoggerSwitch(handle, false);
		LANNEBEX_DestroyTrade(handle);
		// With logging switched off, teardown appends nothing, so the file is unchanged.
		Assert.Equal(text, File.ReadAllText(file));
	}
}
