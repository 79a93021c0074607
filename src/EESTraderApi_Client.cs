/*
 * Implements a trade client whose state lives in calloc'd CTradeClient memory. Managed objects
 * such as the socket, threads, queue and log writer are held through GCHandle pointers in nint
 * fields. CreateTrade wires the callbacks. ConnServer connects and starts a background thread,
 * plus a second thread and a blocking queue when async mode was set beforehand. ReceiveLoop reads
 * 12-byte-headed frames and hands them to the socket callback. OnScktMessage stamps each one and
 * either handles it inline or queues a copy for HandleQueue, and HandleTradeMessage updates the
 * logon state. Shutdown sets closing, closes the socket, joins the threads and frees the handles
 * in a fixed order.
 */
using CLIENT_SCKT_ONLY;
using DRADELIX.TOOLS;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Text;
using TradeQueue = System.Collections.Concurrent.BlockingCollection<(int, byte[])>;

internal partial class Module1
{
	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl)]
	internal static extern unsafe void* calloc(ulong count, ulong size);

	[DllImport("WS2_32.dll")]
	internal static extern int WSAStartup(ushort version, byte[] data);

	/// <summary>
	/// calloc zeroes the block, so every flag starts false, every handle field starts at 0 and
	/// logging starts off. The socket layer calls back with para pointing at trade, and trade calls
	/// back with the client itself. wait_time is in milliseconds; ReceiveLoop multiplies it by 1000
	/// for Poll's microseconds.
	/// </summary>
	internal static unsafe void* LANNEBEX_CreateTrade(void* user_param)
	{
		CTradeClient* client = (CTradeClient*)calloc(1ul, (ulong)sizeof(CTradeClient));
		client->user_param = user_param;
		client->trade.client.callback = &CacheClientSocketCallback;
		client->trade.client.para = &client->trade;
		client->trade.callback = &TradeScktCallback;
		client->trade.para = client;
		client->wait_time = 1000;
		return client;
	}

	/// <summary>
	/// The socket and threads are torn down only when ConnServer left a socket handle; the log
	/// writer is freed in every case. The CTradeClient memory itself is not released here.
	/// </summary>
	internal static unsafe void DestructTradeClient(CTradeClient* p)
	{
		if (p->trade.client.socket != 0)
		{
			SendClose(p);
			StopThreads(p);
			FreeHandles(p);
		}
		FreeHandle(&p->log.writer);
	}

	internal static unsafe void* GetUserParam(CTradeClient* p)
	{
		return p->user_param;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ConnServer(CTradeClient* p, EES_TradeSvrInfo* param, bool mix_protocol)
	{
		copy_api_str(p->ip, 16ul, param->m_remoteTradeIp);
		p->port = param->m_remoteTradeTCPPort;
		p->closing = false;
		// The handle is created with a null target because ConnectTrade needs an existing handle
		// and only swaps its target. On failure it is freed, so DestructTradeClient sees 0 and
		// skips thread teardown.
		p->trade.client.socket = GCHandle.ToIntPtr(GCHandle.Alloc(null));
		if (!ConnectTrade(p))
		{
			FreeHandle(&p->trade.client.socket);
			return false;
		}
		// Version 0x0202 requests Winsock 2.2.
		WSAStartup(0x0202, new byte[408]);
		// ecr is static, so it counts successful connects across all clients.
		ecr = ecr + 1;
		// async_mode must be set before ConnServer, because the queue and the second thread are
		// created only here.
		if (p->async_mode)
		{
			p->queue = GCHandle.ToIntPtr(GCHandle.Alloc(new TradeQueue()));
			p->second_thread = StartTradeThread(&TradeSecondThreadProc, p);
		}
		p->thread = StartTradeThread(&TradeThreadProc, p);
		return true;
	}

	internal static unsafe nint StartTradeThread(delegate*<void*, uint> proc, CTradeClient* p)
	{
		// A background thread does not keep the process alive. The returned GCHandle keeps the
		// Thread reachable from unmanaged memory until FreeHandle runs.
		Thread thread = new Thread(() => proc(p)) { IsBackground = true };
		thread.Start();
		return GCHandle.ToIntPtr(GCHandle.Alloc(thread));
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ConnectTrade(CTradeClient* p)
	{
		Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		try
		{
			socket.Connect(new string(p->ip), p->port);
		}
		catch (SocketException)
		{
			socket.Dispose();
			return false;
		}
		// On success, any previous socket is disposed and replaced inside the same handle, so a
		// reconnect keeps the handle value. On failure, connected is left as it was.
		GCHandle handle = GCHandle.FromIntPtr(p->trade.client.socket);
		(handle.Target as Socket)?.Dispose();
		handle.Target = socket;
		p->connected = true;
		WriteTradeLog(p, "connected");
		return true;
	}

	/// <summary>
	/// Runs until closing is set. While disconnected, it either returns or, with auto_reconnect,
	/// retries once a second. Each frame is a 12-byte header (type at offset 0, length at offset 8)
	/// followed by length bytes. An idle Poll timeout of wait_time ms sends an empty message
	/// instead.
	/// </summary>
	internal static unsafe void ReceiveLoop(CTradeClient* p)
	{
		byte[] head = new byte[12];
		sckt_param param;
		while (!p->closing)
		{
			if (!p->connected)
			{
				if (!p->auto_reconnect)
				{
					return;
				}
				sleep_milliseconds(1000);
				ConnectTrade(p);
				continue;
			}
			try
			{
				Socket socket = (Socket)HandleTarget(p->trade.client.socket);
				if (!socket.Poll(p->wait_time * 1000, SelectMode.SelectRead))
				{
					SendEmptyMessage(&p->trade.client);
					continue;
				}
				NetworkStream stream = new NetworkStream(socket);
				stream.ReadExactly(head);
				byte[] body = new byte[BitConverter.ToUInt32(head, 8)];
				stream.ReadExactly(body);
				param.type = BitConverter.ToInt32(head, 0);
				// A type-5 frame, any read error, or the socket being closed by StopThreads falls
				// through to the code below. There the loop ends if closing is set; otherwise
				// connected and logged_on are cleared.
				if (param.type != 5)
				{
					// body is pinned only for the callback, so the data pointer must not be kept
					// past it.
					fixed (byte* data = body)
					{
						param.data = (sbyte*)data;
						param.len = (uint)body.Length;
						p->trade.client.callback(&param, p->trade.client.para);
					}
					continue;
				}
			}
			catch
			{
			}
			if (p->closing)
			{
				return;
			}
			p->connected = false;
			p->logged_on = false;
			WriteTradeLog(p, "connection lost");
		}
	}

	internal static unsafe void OnScktMessage(CTradeClient* p, sckt_param* @out)
	{
		// Stamps are nanoseconds since the Unix epoch (100 ns ticks times 100), kept in a 16-slot
		// ring. The 17th message overwrites slot 0.
		p->timestamps[p->timestamp_count % 16] = (DateTime.UtcNow - DateTime.UnixEpoch).Ticks * 100L;
		p->timestamp_count = p->timestamp_count + 1;
		// In async mode the bytes are copied, because the buffer pinned by ReceiveLoop is released
		// when the callback returns.
		if (p->async_mode)
		{
			((TradeQueue)HandleTarget(p->queue)).Add((@out->type, new Span<byte>(@out->data, (int)@out->len).ToArray()));
		}
		else
		{
			HandleTradeMessage(p, @out->type, @out->data);
		}
	}

	internal static unsafe void OnSocketMessage(CTradeClient* p, socket_param* @out)
	{
		HandleTradeMessage(p, @out->type, @out->data);
	}

	internal static unsafe void HandleQueue(CTradeClient* p)
	{
		// The enumeration ends only after StopThreads calls CompleteAdding and the queue has
		// drained.
		foreach ((int type, byte[] body) in ((TradeQueue)HandleTarget(p->queue)).GetConsumingEnumerable())
		{
			fixed (byte* data = body)
			{
				HandleTradeMessage(p, type, (sbyte*)data);
			}
		}
	}

	/// <summary>
	/// Only types 0 and 2 are handled. A logon reply has a status int at offset 0. When the status
	/// is 0, the user id is at 4, the max token at 8, and the order and cancel limits at 16 and 20.
	/// </summary>
	internal static unsafe void HandleTradeMessage(CTradeClient* p, int type, sbyte* data)
	{
		if (type == 0)
		{
			OnHeartBeatResponse(p, (trade_heart_beat_resp*)data);
		}
		else if (type == 2 && *(int*)data != 0)
		{
			WriteTradeLog(p, "logon refused");
		}
		else if (type == 2)
		{
			p->user_id = *(uint*)(data + 4);
			p->max_token = *(long*)(data + 8);
			p->order_count = *(uint*)(data + 16);
			p->cancel_count = *(uint*)(data + 20);
			p->logged_on = true;
			WriteTradeLog(p, "logon accepted");
		}
	}

	internal static unsafe void SendClose(CTradeClient* p)
	{
		if (p->connected)
		{
			SendCloseMessage(&p->trade.client);
		}
	}

	internal static unsafe void StopThreads(CTradeClient* p)
	{
		// Order matters. closing is set first so ReceiveLoop exits instead of reconnecting, and
		// closing the socket unblocks its read. The queue is completed only after the receive
		// thread has joined, so no Add can follow CompleteAdding, which would throw.
		p->closing = true;
		(HandleTarget(p->trade.client.socket) as Socket)?.Close();
		(HandleTarget(p->thread) as Thread)?.Join();
		(HandleTarget(p->queue) as TradeQueue)?.CompleteAdding();
		(HandleTarget(p->second_thread) as Thread)?.Join();
	}

	internal static unsafe void FreeHandles(CTradeClient* p)
	{
		// ReleaseWinsock runs only while a socket handle is still held, so a repeated call
		// releases nothing.
		if (p->trade.client.socket != 0)
		{
			ReleaseWinsock();
		}
		FreeHandle(&p->trade.client.socket);
		FreeHandle(&p->thread);
		FreeHandle(&p->queue);
		FreeHandle(&p->second_thread);
		p->connected = false;
		p->logged_on = false;
		WriteTradeLog(p, "disconnected");
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsConnected(CTradeClient* p)
	{
		return p->connected;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsLoggedOn(CTradeClient* p)
	{
		return p->logged_on;
	}

	internal static unsafe long GetMaxToken(CTradeClient* p)
	{
		return p->max_token;
	}

	internal static unsafe int CheckLogon(CTradeClient* p, sbyte* prod_info, sbyte* mac_addr, sbyte* user_id, sbyte* user_pwd)
	{
		// Only a null, empty or whitespace password is rejected, with 10; the other arguments are
		// not checked.
		return string.IsNullOrWhiteSpace(new string(user_pwd)) ? 10 : 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool SendLogon(CTradeClient* p, sbyte* user_id, sbyte* user_pwd, sbyte* prod_info, sbyte* mac_addr)
	{
		// The trailing empty string adds a final separator, so each of the four fields ends with a
		// zero byte.
		byte[] body = Encoding.UTF8.GetBytes(string.Join('\0', new string(user_id), new string(user_pwd), new string(prod_info), new string(mac_addr), ""));
		WriteTradeLog(p, "logon sent");
		fixed (byte* data = body)
		{
			return SendFrame(&p->trade.client, 1, 0, (sbyte*)data, (uint)body.Length);
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ChangeFCParam(CTradeClient* p, uint OrderCount, uint CancelCount)
	{
		// Limits may only be lowered: both must be nonzero and no higher than the current values.
		// With limits 100 and 50, (90, 40) succeeds, and a later (100, 40) fails because the order
		// limit is now 90.
		if (OrderCount == 0u || CancelCount == 0u || OrderCount > p->order_count || CancelCount > p->cancel_count)
		{
			return false;
		}
		p->order_count = OrderCount;
		p->cancel_count = CancelCount;
		return true;
	}

	internal static unsafe void SetUserId(CTradeClient* p, uint newUserId)
	{
		p->user_id = newUserId;
	}

	internal static unsafe void GetTimestamps(CTradeClient* p, long* timestamps, int* count)
	{
		// Returns the retained stamps oldest first, at most *count of them, and writes the number
		// copied back to *count. After 20 messages, kept is 16 and reading starts at slot (20 -
		// 16) % 16 = 4, which holds the oldest survivor.
		int kept = Math.Min(p->timestamp_count, 16);
		int copied = Math.Min(kept, *count);
		for (int i = 0; i < copied; i = i + 1)
		{
			timestamps[i] = p->timestamps[(p->timestamp_count - kept + i) % 16];
		}
		*count = copied;
	}

	internal static unsafe void SetMaxWaitTime(CTradeClient* p, int trade_wait_time)
	{
		p->wait_time = trade_wait_time;
		SetCacheClientWaitTime(&p->trade, trade_wait_time);
	}

	internal static unsafe void SetAutoReconnect(CTradeClient* p, bool autoConnect)
	{
		p->auto_reconnect = autoConnect;
	}

	internal static unsafe void SetAsyncReceiveMode(CTradeClient* p)
	{
		p->async_mode = true;
	}

	internal static unsafe void SetLogDir(CTradeClient* p, sbyte* log_dir)
	{
		// The path is kept only when dir_exists accepts it; otherwise the previous directory
		// stays.
		if (dir_exists(log_dir))
		{
			copy_api_str(p->log.dir, 260ul, log_dir);
		}
	}

	internal static unsafe void SetLoggerSwitch(CTradeClient* p, bool bOn)
	{
		p->log.on = bOn;
	}

	internal static unsafe void LoggerFlush(CTradeClient* p)
	{
		(HandleTarget(p->log.writer) as TextWriter)?.Flush();
	}

	internal static unsafe void WriteTradeLog(CTradeClient* p, string line)
	{
		// An empty directory disables logging even with the switch on. The writer is opened lazily
		// in append mode and wrapped with TextWriter.Synchronized, so calls from several threads
		// are serialized.
		if (!p->log.on || p->log.dir[0] == 0)
		{
			return;
		}
		if (p->log.writer == 0)
		{
			p->log.writer = GCHandle.ToIntPtr(GCHandle.Alloc(TextWriter.Synchronized(new StreamWriter(new string(p->log.dir) + "/EESTraderApi.log", true))));
		}
		((TextWriter)HandleTarget(p->log.writer)).WriteLine($"{DateTime.Now:O} {line}");
	}

	/// <summary>
	/// Shared by all clients; ConnServer increments it once per successful connect.
	/// </summary>
	internal static int ecr;

	internal static unsafe void ClearCpuId(CCPUID* p)
	{
		memset(p, 0, (ulong)sizeof(CCPUID));
	}

	internal static unsafe void ReadCpuVendor(CCPUID* p)
	{
		if (X86Base.IsSupported)
		{
			// CpuId returns (EAX, EBX, ECX, EDX), and the vendor string is EBX, EDX, ECX in that
			// order, hence slots 0, 2 and 1. The 13th byte is left as it was, which is zero after
			// ClearCpuId.
			int* vendor = (int*)p->vendor;
			(_, vendor[0], vendor[2], vendor[1]) = X86Base.CpuId(0, 0);
		}
	}

	internal static unsafe void ReceiveReport(tcp_client* p)
	{
		collect_info_msg_report report;
		// Reads exactly sizeof(report) bytes straight into the stack struct, blocking until they
		// arrive or the stream fails.
		new NetworkStream((Socket)HandleTarget(p->socket)).ReadExactly(new Span<byte>(&report, sizeof(collect_info_msg_report)));
		OnTcpClientReport(p, &report);
	}

	internal static unsafe void KeepReport(tcp_client* p, collect_info_msg_report* report)
	{
		p->report = *report;
	}

	internal static unsafe kx.iterator* InitIterator(kx.iterator* it, kx* table, kx.node* node, ulong bucket)
	{
		// Starting at bucket, skips empty buckets until a node is found. current is null when none
		// remains, which includes an empty table.
		for (; node == null && bucket < table->size; bucket = bucket + 1ul)
		{
			node = table->buckets[bucket];
		}
		it->current = node;
		return it;
	}

	internal static unsafe void Rehash(kx* p, ulong size)
	{
		lk guard;
		InitLockGuard(&guard, &p->mutex);
		// Nodes are moved, not copied. Each is unlinked from its old chain and pushed onto the
		// front of the chain at its key's string hash modulo size, so chain order may reverse. All
		// of this happens while the guard is held.
		kx.node** buckets = (kx.node**)NativeMemory.AllocZeroed((nuint)(size * (ulong)sizeof(void*)));
		for (ulong i = 0ul; i < p->size; i = i + 1ul)
		{
			while (p->buckets[i] != null)
			{
				kx.node* node = p->buckets[i];
				p->buckets[i] = node->next;
				ulong hash = (uint)new string(node->key).GetHashCode() % size;
				node->next = buckets[hash];
				buckets[hash] = node;
			}
		}
		NativeMemory.Free(p->buckets);
		p->buckets = buckets;
		p->size = size;
		DestroyLockGuard(&guard);
	}

	internal static unsafe int DispatchStream(tcp_client_stream* p, socket_param* @out)
	{
		// Types 0, 1 and 2 go to the received, sent and dropped handlers. Any other type is
		// ignored, and 0 is always returned.
		if (@out->type == 0)
		{
			OnStreamReceived(p, @out->data, @out->len);
		}
		else if (@out->type == 1)
		{
			OnStreamSent(p, @out->data, @out->len);
		}
		else if (@out->type == 2)
		{
			OnStreamDropped(p, @out->data, @out->len);
		}
		return 0;
	}

	internal static unsafe void TimestampToTm(ulong timeStamp, tm* tmResult, uint* nanoSsec)
	{
		// timeStamp is nanoseconds since the Unix epoch, read as UTC. The tm fields follow the C
		// conventions: month and day-of-year count from 0, and the year counts from 1900. For
		// 1709214330123456789 the nanosecond part is 123456789.
		DateTime time = DateTime.UnixEpoch.AddTicks((long)(timeStamp / 100ul));
		tmResult->tm_sec = time.Second;
		tmResult->tm_min = time.Minute;
		tmResult->tm_hour = time.Hour;
		tmResult->tm_mday = time.Day;
		tmResult->tm_mon = time.Month - 1;
		tmResult->tm_year = time.Year - 1900;
		tmResult->tm_wday = (int)time.DayOfWeek;
		tmResult->tm_yday = time.DayOfYear - 1;
		tmResult->tm_isdst = 0;
		*nanoSsec = (uint)(timeStamp % 1000000000ul);
	}

	internal static unsafe int ForwardToOwner(sckt_cache_client* p, sckt_param* @out)
	{
		return p->callback(@out, p->para);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool SendFrame(sckt_client* p, int type, int flag, sbyte* data, uint len)
	{
		// The layout matches what ReceiveLoop parses: type, flag and payload length as 4-byte
		// values, then the payload. Any send failure returns false, including a missing socket,
		// because handle 0 yields a null target.
		byte[] frame = new byte[12u + len];
		fixed (byte* f = frame)
		{
			*(int*)f = type;
			*(int*)(f + 4) = flag;
			*(uint*)(f + 8) = len;
			memcpy(f + 12, data, len);
		}
		try
		{
			((Socket)HandleTarget(p->socket)).Send(frame);
			return true;
		}
		catch
		{
			return false;
		}
	}

	internal static object HandleTarget(nint handle)
	{
		// Handle 0 means absent and yields null, so the as-casts in StopThreads and LoggerFlush
		// skip members that were never created.
		return handle == 0 ? null : GCHandle.FromIntPtr(handle).Target;
	}

	internal static unsafe void FreeHandle(nint* handle)
	{
		// Disposes the target when it is IDisposable, frees the handle and zeroes the field, so a
		// second call does nothing.
		if (*handle != 0)
		{
			GCHandle target = GCHandle.FromIntPtr(*handle);
			(target.Target as IDisposable)?.Dispose();
			target.Free();
			*handle = 0;
		}
	}
}
