/*
 * Unmanaged struct layouts for the client: socket callback records, the hash table with fixed-size
 * keys, fixed-size message buffers and the CTradeClient state block. CTradeClient is allocated
 * with calloc and used through pointers, so it holds managed objects only as GCHandle pointers in
 * nint fields, where 0 means absent.
 */
namespace DRADELIX.TOOLS
{
	internal struct null_lock
	{
	}

	internal unsafe struct lk
	{
		internal null_lock* held;
	}

	internal struct pi
	{
	}

	internal unsafe struct kx
	{
		/// <summary>
		/// An array of size chain heads; Rehash replaces it and size together while holding the
		/// guard.
		/// </summary>
		internal node** buckets;
		internal ulong size;
		internal null_lock mutex;

		internal struct node
		{
			/// <summary>
			/// A fixed 132-byte key, read as a zero-terminated string when hashed.
			/// </summary>
			internal fixed sbyte key[132];
			internal int value;
			internal node* next;
		}

		internal struct iterator
		{
			internal node* current;
		}
	}
}

namespace CLIENT_SCKT_ONLY
{
	internal unsafe struct sckt_param
	{
		internal int type;
		internal sbyte* data;
		internal uint len;
	}

	internal unsafe struct sckt_client
	{
		internal nint socket;
		/// <summary>
		/// Called with the record and para; para is handed back unchanged as context.
		/// </summary>
		internal delegate*<sckt_param*, void*, int> callback;
		internal void* para;
	}

	internal unsafe struct sckt_cache_client
	{
		internal sckt_client client;
		internal delegate*<sckt_param*, void*, int> callback;
		internal void* para;
	}
}

internal struct price8
{
	internal long value;
}

internal unsafe struct client_info
{
	internal fixed byte data[130];
}

internal unsafe struct collect_info_msg
{
	internal fixed byte data[1024];
}

internal struct client_check_version_msg
{
	internal long data;
}

internal unsafe struct collect_info_msg_report
{
	internal fixed byte data[1024];
}

internal unsafe struct CCPUID
{
	internal fixed sbyte vendor[13];
}

internal struct system_raw_info
{
}

internal unsafe struct base_log
{
	/// <summary>
	/// Zero-terminated log directory; an empty first byte turns logging off.
	/// </summary>
	internal fixed sbyte dir[260];
	internal bool on;
	internal nint writer;
}

internal struct tcp_client
{
	internal nint socket;
	internal collect_info_msg_report report;
}

internal struct tcp_client_impl
{
}

internal unsafe struct socket_param
{
	internal int type;
	internal sbyte* data;
	internal int len;
}

internal struct tcp_client_stream
{
}

internal struct EESTradeImpl
{
}

internal struct tm
{
	internal int tm_sec, tm_min, tm_hour, tm_mday, tm_mon, tm_year, tm_wday, tm_yday, tm_isdst;
}

internal unsafe struct EES_TradeSvrInfo
{
	internal fixed sbyte m_remoteTradeIp[16];
	internal ushort m_remoteTradeTCPPort;
}

internal struct trade_heart_beat_resp
{
}

internal unsafe struct CTradeClient
{
	internal CLIENT_SCKT_ONLY.sckt_cache_client trade;
	internal void* user_param;
	internal fixed sbyte ip[16];
	internal ushort port;
	internal int wait_time;
	/// <summary>
	/// closing is set before teardown and tells ReceiveLoop to stop instead of reconnecting.
	/// </summary>
	internal bool connected, logged_on, closing, auto_reconnect, async_mode;
	internal uint user_id;
	internal long max_token;
	internal uint order_count, cancel_count;
	/// <summary>
	/// Ring of the last 16 receive stamps. timestamp_count keeps growing and is reduced modulo 16
	/// when indexing.
	/// </summary>
	internal fixed long timestamps[16];
	internal int timestamp_count;
	internal nint thread, second_thread, queue;
	internal base_log log;
}
