/*
 * Defines value types whose field order, packing and fixed array sizes set a native memory layout
 * for alarm, channel and group records, so the interop marshaler can copy them to and from
 * unmanaged memory. Text fields are fixed-length ushort buffers of UTF-16 code units rather than
 * strings, so callers build and read the text themselves. Two records embed others inline, so
 * changing an inner layout moves every later field of the outer record.
 */
using System.Net.Sockets;
using System.Runtime.Versioning;
using MegaGuardEs;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;



namespace MegaGuardEs
{
	// Structs
	[StructLayout (LayoutKind.Sequential, Pack = 8)]
	public struct _ALARMDATARECORD {
		/// <summary>
		/// Under Pack = 8 the ulong after this uint starts at offset 8, leaving 4 padding bytes,
		/// and the ushort sits at 16, so the record rounds up to 24 bytes.
		/// </summary>
		public uint uiChannel;
		public ulong ullTimeStamp;
		public ushort usAlarmReportType;
	}

	[StructLayout (LayoutKind.Sequential, Pack = 4)]
	public struct _ALARMSUMMARYRECORD {
		/// <summary>
		/// Under Pack = 4 the arrays after this uint hold 158 ushorts, or 316 bytes, so the three
		/// byte fields start at offset 320 and the record pads to 324.
		/// </summary>
		public uint uiChannelNr;
		/// <summary>
		/// ByValArray stores exactly SizeConst elements inline. A default instance holds null
		/// arrays, so each one must be allocated before use.
		/// </summary>
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 11)]
		public ushort[] szTag;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 11)]
		public ushort[] szDate;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 11)]
		public ushort[] szTime;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 12)]
		public ushort[] szReportType;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 41)]
		public ushort[] szDesc;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 16)]
		public ushort[] szValue;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 6)]
		public ushort[] szUnits;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 23)]
		public ushort[] szLimits;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 4)]
		public ushort[] szDelay;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 11)]
		public ushort[] szStatus;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 2)]
		public ushort[] szAlarmDelayUnit_Min;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 10)]
		public ushort[] szAvValue;
		public byte unType;
		public byte bAlarm;
		public byte bAck;
	}

	[StructLayout (LayoutKind.Sequential, Pack = 4)]
	public struct _CAMCLIENT_GROUPS_INUSE {
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 256)]
		public uint[] aruiGroups;
	}

	[StructLayout (LayoutKind.Sequential, Pack = 8)]
	public struct _CHANNELVALUERECORD {
		/// <summary>
		/// The double sits at 0, the ulong at 8 and the two ushorts at 16 and 18, so the size
		/// rounds up to 24.
		/// </summary>
		public double dblValue;
		public ulong ullTimeStamp;
		public ushort usStatus;
		public ushort usAck;
	}

	[StructLayout (LayoutKind.Sequential, Pack = 8)]
	public struct _CHANTEXTRECORD {
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 11)]
		public ushort[] szTag;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 12)]
		public ushort[] szReportType;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 41)]
		public ushort[] szDesc;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 16)]
		public ushort[] szValue;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 6)]
		public ushort[] szUnits;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 23)]
		public ushort[] szLimits;
		/// <summary>
		/// Embedded inline rather than by reference, taking 92 bytes: 44 ushorts plus 4 bytes.
		/// </summary>
		public _STATUSTEXTCLRECORD structStatus;
		public _INTENDEDRESPTEXTCLRECORD structIntResponse;
		public double dblEnginLow;
		public double dblEnginHigh;
		public byte unChannelType;
		public byte unPointType;
		public sbyte nTypeLimit;
		public byte bChannelHandle;
		public byte bAlarmDelayUnitMinutes;
		public byte bUseSpecialFormat;
		public byte unNrDecimals;
	}

	[StructLayout (LayoutKind.Sequential, Pack = 8)]
	public struct _CHANUPDATERECORD {
		/// <summary>
		/// The embedded 24-byte value record fills offsets 0 to 23, so the three doubles start at
		/// 24, 32 and 40.
		/// </summary>
		public _CHANNELVALUERECORD cvrChannelValue;
		public double dblLimitLow;
		public double dblLimitHigh;
		public double dblAlarmDelay;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 17)]
		public ushort[] szSpecialValue;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 10)]
		public ushort[] szAvValue;
		/// <summary>
		/// These bytes sit at 102 and 103, after the 27 ushorts that start at 48, so the record
		/// ends at 104, a multiple of 8.
		/// </summary>
		public byte unAlarmType;
		public byte bLongUpdate;
	}

	[StructLayout (LayoutKind.Sequential, Pack = 4)]
	public struct _GROUPS_INUSE {
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 8)]
		public uint[] argiGroups;
	}

	[StructLayout (LayoutKind.Sequential, Pack = 2)]
	public struct _INTENDEDRESPTEXTCLRECORD {
		/// <summary>
		/// 153 ushorts make 306 bytes, which needs no padding under Pack = 2.
		/// </summary>
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 153)]
		public ushort[] szIntendedResp;
	}

	[StructLayout (LayoutKind.Sequential, Pack = 2)]
	public struct _STATUSTEXTCLRECORD {
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 44)]
		public ushort[] szStatus;
		[MarshalAs (UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] arunStatusColorIndex;
	}
}
