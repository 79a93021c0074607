/*
 * Native C runtime, kernel and Winsock functions are bound here and wrapped in helpers for
 * fixed-point prices, zeroed message setup, bounded string copies, a lock guard and hash sizing.
 * The LANNEBEX_ functions take an opaque handle, cast it to CTradeClient and return integer status
 * codes: 0 on success and 8 for a null handle, with further codes from connection and logon
 * checks. Socket and thread callbacks receive their owner as a void pointer, cast it back and
 * forward to the matching handler. A process-wide counter, ecr, decides when Winsock cleanup runs.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
	[DllImport("KERNEL32.dll", EntryPoint = "Sleep")]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(uint milliseconds);

	[DllImport("WS2_32.dll", EntryPoint = "WSACleanup")]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int WSACleanup();

	/// <summary>
	/// The MSVCR100 imports use the cdecl calling convention, which the C runtime exports require;
	/// a mismatched convention would corrupt the stack on return.
	/// </summary>
	[DllImport("MSVCR100.dll", EntryPoint = "memset", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* memset(void* dest, int value, ulong count);

	[DllImport("MSVCR100.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* memcpy(void* dest, void* src, ulong count);

	[DllImport("MSVCR100.dll", EntryPoint = "strlen", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe ulong strlen(sbyte* str);

	[DllImport("MSVCR100.dll", EntryPoint = "_access", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int _access(sbyte* path, int mode);

	[DllImport("MSVCR100.dll", EntryPoint = "llabs", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern long llabs(long value);

	[DllImport("MSVCR100.dll", EntryPoint = "log", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern double log(double value);

	/// <summary>
	/// This is bound to the runtime's deallocation export by its decorated name, and
	/// DeleteTradeClient uses it to free a client's memory.
	/// </summary>
	[DllImport("MSVCR100.dll", EntryPoint = "??3@YAXPEAX@Z", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void delete(void* ptr);

	/// <summary>
	/// The lock and unlock bodies are empty, so a guard built over a null_lock adds no mutual
	/// exclusion.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	internal static unsafe void LockNullLock(DRADELIX.TOOLS.null_lock* lockObject)
	{
	}

	[SuppressUnmanagedCodeSecurity]
	internal static unsafe void UnlockNullLock(DRADELIX.TOOLS.null_lock* lockObject)
	{
	}

	internal static long abs(long value)
	{
		return llabs(value);
	}

	internal static void sleep_milliseconds(int ms)
	{
		Sleep((uint)ms);
	}

	/// <summary>
	/// Zero-fills the whole buffer and then copies at most buf_len - 1 bytes, so the last byte
	/// stays 0 as a terminator; with buf_len 8 and a 10-character source, 7 bytes are copied.
	/// </summary>
	internal static unsafe void copy_api_str(sbyte* p_buff, ulong buf_len, sbyte* p_src)
	{
		memset(p_buff, 0, buf_len);
		ulong length = strlen(p_src);
		if (length >= buf_len)
		{
			length = buf_len - 1ul;
		}
		memcpy(p_buff, p_src, length);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool exchange_id_check(byte exchangeID)
	{
		// Only IDs 100 through 108 inclusive pass, so 99 and 109 are rejected.
		return exchangeID >= 100 && exchangeID <= 108;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool dir_exists(sbyte* pathname)
	{
		// With mode 0, _access tests only for existence, so this returns true for any existing
		// path, whether file or directory.
		return _access(pathname, 0) == 0;
	}

	internal static unsafe price8* Price8FromDouble(price8* p, double val)
	{
		long scaled = 0L;
		// Stores the price as a long scaled by 10000, nudged away from zero by 1e-05 before
		// truncation, so 2.5 gives 25000.1 and then 25000 rather than a truncated 24999. Inputs
		// within ±1e-05 store 0.
		if (val > 1e-05)
		{
			scaled = (long)(10000d * (val + 1e-05));
		}
		else if (val < -1e-05)
		{
			scaled = (long)(10000d * (val - 1e-05));
		}
		*(long*)p = scaled;
		return p;
	}

	internal static unsafe double Price8ToDouble(price8* p)
	{
		long scaled = *(long*)p;
		// Divides the scaled value back down, so a stored 25000 gives 2.5.
		return scaled * 1d / 10000d;
	}

	internal static unsafe double Price8GetDouble(price8* p)
	{
		long scaled = *(long*)p;
		return scaled * 1d / 10000d;
	}

	internal static unsafe client_info* InitClientInfo(client_info* p)
	{
		// Only the first 130 bytes are cleared, so the struct layout must not be larger than that.
		memset(p, 0, 130ul);
		return p;
	}

	internal static unsafe collect_info_msg* InitCollectInfoMsg(collect_info_msg* p)
	{
		memset(p, 0, 1024ul);
		*(sbyte*)p = (sbyte)'c';
		return p;
	}

	internal static unsafe client_check_version_msg* InitCheckVersionMsg(client_check_version_msg* p)
	{
		// Same pattern as InitCollectInfoMsg, over 8 bytes and with its own type character.
		memset(p, 0, 8ul);
		*(sbyte*)p = (sbyte)'a';
		return p;
	}

	internal static unsafe void InitCpuId(CCPUID* p)
	{
		ClearCpuId(p);
		ReadCpuVendor(p);
	}

	internal static unsafe int BuildSystemInfo(sbyte* ip1, sbyte* ip2, sbyte* buffer, int len, system_raw_info* raw_info, int b_use_test_key)
	{
		return 0;
	}

	internal static unsafe int GetEthMac(sbyte* eth_name, sbyte* buffer, int len)
	{
		if (len > 0)
		{
			memset(buffer, 0, (ulong)len);
		}
		return 0;
	}

	internal static unsafe int GetEthByIp(sbyte* ip, sbyte* eth_name, int len, base_log* txt_logger)
	{
		if (len <= 0)
		{
			return 0;
		}
		return len;
	}

	internal static unsafe void OnTcpClientEvent(void* client)
	{
		ReceiveReport((tcp_client*)client);
	}

	internal static unsafe void OnTcpClientIgnoredEvent(void* client)
	{
	}

	internal static unsafe void OnTcpClientReport(void* client, collect_info_msg_report* report)
	{
		KeepReport((tcp_client*)client, report);
	}

	internal static unsafe DRADELIX.TOOLS.kx.iterator* GetHashBegin(DRADELIX.TOOLS.kx* p, DRADELIX.TOOLS.kx.iterator* it)
	{
		// The iterator is started from the table's beginning with a null node and zero index.
		InitIterator(it, p, null, 0ul);
		return it;
	}

	internal static unsafe int* GetIteratorValue(DRADELIX.TOOLS.kx.iterator* p)
	{
		// The iterator's first field is a node pointer, and the value is read 132 bytes into that
		// node.
		return (int*)(*(byte**)p + 132);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ReserveHashSize(DRADELIX.TOOLS.kx* p, ulong size)
	{
		// Rounds the requested size to a power of two before rehashing, since the exponent is
		// floored after adding 0.9; 1000 gives log2 ≈ 9.97, exponent 10 and size 1024. Always
		// returns true.
		int exponent = (int)(log(1d * size) / log(2d) + 0.9);
		size = 1ul;
		while (exponent > 0)
		{
			size = size * 2ul;
			exponent = exponent - 1;
		}
		Rehash(p, size);
		return true;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsKeyLengthValid(DRADELIX.TOOLS.kx* p, sbyte* ptr_key)
	{
		// The key's byte length must be 128 or less.
		return strlen(ptr_key) <= 128ul;
	}

	internal static unsafe DRADELIX.TOOLS.lk* InitLockGuard(DRADELIX.TOOLS.lk* p, DRADELIX.TOOLS.null_lock* template_lock)
	{
		*(DRADELIX.TOOLS.null_lock**)p = template_lock;
		LockGuardAcquire(p);
		return p;
	}

	internal static unsafe void DestroyLockGuard(DRADELIX.TOOLS.lk* p)
	{
		LockGuardRelease(p);
	}

	internal static unsafe void LockGuardRelease(DRADELIX.TOOLS.lk* p)
	{
		DRADELIX.TOOLS.null_lock** held = (DRADELIX.TOOLS.null_lock**)p;
		if (*held != null)
		{
			UnlockNullLock(*held);
			*held = null;
		}
	}

	internal static unsafe void LockGuardAcquire(DRADELIX.TOOLS.lk* p)
	{
		DRADELIX.TOOLS.null_lock* held = *(DRADELIX.TOOLS.null_lock**)p;
		if (held != null)
		{
			LockNullLock(held);
		}
	}

	internal static unsafe void OnClientMessage(tcp_client_impl* p, sbyte* sClientName, ulong nSeqNo, sbyte* pData, uint msg_len)
	{
	}

	internal static unsafe void OnClientClosed(tcp_client_impl* p, sbyte* sClientName)
	{
	}

	internal static unsafe int StreamSocketCallback(socket_param* @out, void* para)
	{
		return DispatchStream((tcp_client_stream*)para, @out);
	}

	internal static unsafe void OnStreamReceived(tcp_client_stream* p, sbyte* msg, int msg_len)
	{
	}

	internal static unsafe void OnStreamSent(tcp_client_stream* p, sbyte* msg, int msg_len)
	{
	}

	internal static unsafe void OnStreamDropped(tcp_client_stream* p, sbyte* msg, int msg_len)
	{
	}

	internal static unsafe void ConvertTimestamp(EESTradeImpl* p, ulong timeStamp, tm* tmResult, uint* nanoSsec)
	{
		TimestampToTm(timeStamp, tmResult, nanoSsec);
	}

	internal static unsafe void SetCacheClientWaitTime(CLIENT_SCKT_ONLY.sckt_cache_client* p, int max_wait_time)
	{
		SetClientWaitTime((CLIENT_SCKT_ONLY.sckt_client*)p, max_wait_time);
	}

	internal static unsafe int CacheClientSocketCallback(CLIENT_SCKT_ONLY.sckt_param* @out, void* para)
	{
		return ForwardToOwner((CLIENT_SCKT_ONLY.sckt_cache_client*)para, @out);
	}

	internal static unsafe void SetClientWaitTime(CLIENT_SCKT_ONLY.sckt_client* p, int max_wait_time)
	{
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool SendEmptyMessage(CLIENT_SCKT_ONLY.sckt_client* p)
	{
		SendFrame(p, 0, 0, null, 0u);
		return true;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool SendCloseMessage(CLIENT_SCKT_ONLY.sckt_client* p)
	{
		SendFrame(p, 5, 0, null, 0u);
		return true;
	}

	internal static void ReleaseWinsock()
	{
		// Decrements the shared counter and clamps it at zero, calling WSACleanup once it reaches
		// zero; from 2 it drops to 1 with no cleanup, and from 1 it drops to 0 and cleans up. When
		// the counter is already 0, each call still runs WSACleanup.
		ecr = ecr - 1;
		if (ecr < 0)
		{
			ecr = 0;
		}
		if (ecr <= 0)
		{
			WSACleanup();
		}
	}

	internal static unsafe ulong HashLongKey(DRADELIX.TOOLS.pi* p, long key)
	{
		// Negative keys are mapped through abs, so -5 and 5 produce the same hash value.
		if (key < 0L)
		{
			key = abs(key);
		}
		return (ulong)key;
	}

	internal static unsafe int LANNEBEX_DestroyTrade(void* handle)
	{
		CTradeClient* client = (CTradeClient*)handle;
		if (client == null)
		{
			return 8;
		}
		// Flag bit 1 makes DeleteTradeClient free the memory after running the destructor, so the
		// handle is invalid after this returns 0.
		DeleteTradeClient(client, 1u);
		return 0;
	}

	internal static unsafe void* DeleteTradeClient(CTradeClient* p, uint flags)
	{
		DestructTradeClient(p);
		// Without bit 1 only the destructor runs, leaving the memory to its owner.
		if ((flags & 1u) != 0u)
		{
			delete(p);
		}
		return p;
	}

	internal static unsafe void* LANNEBEX_GetUserParam(void* handle)
	{
		CTradeClient* client = (CTradeClient*)handle;
		if (client == null)
		{
			return null;
		}
		// Returns null both for a null handle and for whatever null value the client stores, so
		// callers cannot tell these apart.
		return GetUserParam(client);
	}

	internal static unsafe void LANNEBEX_SetLogDir(void* handle, sbyte* log_dir)
	{
		CTradeClient* client = (CTradeClient*)handle;
		// Returns nothing, so a null handle is ignored without any signal.
		if (client != null)
		{
			SetLogDir(client, log_dir);
		}
	}

	internal static unsafe int LANNEBEX_SetAutoReconnect(void* handle, [MarshalAs(UnmanagedType.U1)] bool autoConnect)
	{
		CTradeClient* client = (CTradeClient*)handle;
		if (client == null)
		{
			return 8;
		}
		SetAutoReconnect(client, autoConnect);
		return 0;
	}

	internal static unsafe int LANNEBEX_SetMaxWaitTime(void* handle, int trade_wait_time)
	{
		CTradeClient* client = (CTradeClient*)handle;
		if (client == null)
		{
			return 8;
		}
		SetMaxWaitTime(client, trade_wait_time);
		return 0;
	}

	internal static unsafe int LANNEBEX_GetTimestamps(void* handle, long* timestamps, int* count)
	{
		CTradeClient* client = (CTradeClient*)handle;
		if (client == null)
		{
			return 8;
		}
		GetTimestamps(client, timestamps, count);
		return 0;
	}

	internal static unsafe int LANNEBEX_ConnServer(void* handle, EES_TradeSvrInfo* param, [MarshalAs(UnmanagedType.U1)] bool mix_protocol)
	{
		CTradeClient* client = (CTradeClient*)handle;
		if (client == null)
		{
			return 8;
		}
		// A failed connection attempt is reported as 1, distinct from the null-handle code 8.
		if (!ConnServer(client, param, mix_protocol))
		{
			return 1;
		}
		return 0;
	}

	internal static unsafe int LANNEBEX_DisConnServer(void* handle)
	{
		CTradeClient* client = (CTradeClient*)handle;
		if (client == null)
		{
			return 8;
		}
		// Order matters: the close is sent while the connection is still up, threads are stopped
		// before the handles they use are freed.
		SendClose(client);
		StopThreads(client);
		FreeHandles(client);
		return 0;
	}

	internal static unsafe int LANNEBEX_UserLogon(void* handle, sbyte* user_id, sbyte* user_pwd, sbyte* prod_info, sbyte* mac_addr)
	{
		CTradeClient* client = (CTradeClient*)handle;
		if (client == null)
		{
			return 8;
		}
		// Checks run in order: null handle 8, not connected 7, any nonzero CheckLogon result
		// passed through unchanged, and a failed send 4.
		if (!IsConnected(client))
		{
			return 7;
		}
		int result = CheckLogon(client, prod_info, mac_addr, user_id, user_pwd);
		if (result != 0)
		{
			return result;
		}
		if (!SendLogon(client, user_id, user_pwd, prod_info, mac_addr))
		{
			return 4;
		}
		return 0;
	}

	internal static unsafe int LANNEBEX_GetMaxToken(void* handle, uint* p_token)
	{
		CTradeClient* client = (CTradeClient*)handle;
		if (client == null)
		{
			return 8;
		}
		if (!IsConnected(client))
		{
			return 7;
		}
		// A connected but not logged-on client returns 6; *p_token is written only on success.
		if (!IsLoggedOn(client))
		{
			return 6;
		}
		*p_token = (uint)GetMaxToken(client);
		return 0;
	}

	internal static unsafe int LANNEBEX_SetLoggerSwitch(void* handle, [MarshalAs(UnmanagedType.U1)] bool bOn)
	{
		CTradeClient* client = (CTradeClient*)handle;
		if (client == null)
		{
			return 8;
		}
		SetLoggerSwitch(client, bOn);
		return 0;
	}

	internal static unsafe int LANNEBEX_LoggerFlush(void* handle)
	{
		CTradeClient* client = (CTradeClient*)handle;
		if (client == null)
		{
			return 8;
		}
		LoggerFlush(client);
		return 0;
	}

	internal static unsafe int LANNEBEX_SetAsyncReceiveMode(void* handle)
	{
		CTradeClient* client = (CTradeClient*)handle;
		if (client == null)
		{
			return 8;
		}
		SetAsyncReceiveMode(client);
		return 0;
	}

	internal static unsafe int LANNEBEX_ChangeFCParam(void* handle, uint OrderCount, uint CancelCount)
	{
		if (handle == null)
		{
			return 8;
		}
		if (ChangeFCParam((CTradeClient*)handle, OrderCount, CancelCount))
		{
			return 0;
		}
		// A rejected flow-control change returns 16.
		return 16;
	}

	internal static unsafe void LANNEBEX_SetUserId(void* handle, uint newUserId)
	{
		if (handle != null)
		{
			SetUserId((CTradeClient*)handle, newUserId);
		}
	}

	internal static unsafe int TradeSocketCallback(socket_param* @out, void* para)
	{
		CTradeClient* client = (CTradeClient*)para;
		if (client != null)
		{
			OnSocketMessage(client, @out);
		}
		// Returns -1 whatever the handler does, and a null context skips the handler.
		return -1;
	}

	internal static unsafe int TradeScktCallback(CLIENT_SCKT_ONLY.sckt_param* @out, void* para)
	{
		CTradeClient* client = (CTradeClient*)para;
		if (client != null)
		{
			OnScktMessage(client, @out);
		}
		return -1;
	}

	internal static unsafe uint TradeThreadProc(void* self)
	{
		// The thread's return value is 0 once the receive loop exits, so the exit code carries no
		// error information.
		ReceiveLoop((CTradeClient*)self);
		return 0u;
	}

	internal static unsafe uint TradeSecondThreadProc(void* self)
	{
		HandleQueue((CTradeClient*)self);
		return 0u;
	}

	internal static unsafe void OnHeartBeatResponse(CTradeClient* p, trade_heart_beat_resp* param1)
	{
	}
}
