/*
 * Decodes remote-control frames that arrive on the asynchronous stream channel, and sends screen,
 * status and key requests back over it. The static constructor registers the two frame handlers.
 * Screen frames are run-length decoded into a grid of symbols plus a command-line row, and per-row
 * bitmasks mark each symbol as inverted or not. Status frames are parsed into CStatus. Both kinds
 * are published through static events raised via TaskEx.Run rather than inline, and malformed
 * frames of either kind are dropped without notice.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BrineVex.Stream;

namespace BrineVex.RemoteControl
{
	public static class GALMERIX_RemoteControl
	{
		/// <summary>
		/// Name passed with every outgoing package to ChannelAsync.SendPackage.
		/// </summary>
		public static readonly string TaskName = "_sysRemoteControl";

		/// <summary>
		/// The value is byte 0 of a screen frame and selects the grid size and the bitmask width in
		/// _OnFrame_ScreenSymbols.
		/// </summary>
		public enum EScreenResolution
		{
			HYBRID = 0,
			NORMAL = 1,
			DOUBLE = 2,
			QUADDAMAGE = 3,
		};

		/// <summary>
		/// One decoded screen cell: the raw symbol byte and whether it is drawn inverted.
		/// </summary>
		public struct SSymbol
		{
			public byte Symbol;
			public ESymbolFlags SymbolFlags;

			public SSymbol(byte symbol, ESymbolFlags symbol_flags)
			{
				Symbol = symbol;
				SymbolFlags = symbol_flags;
			}
		};

		[Flags]
		public enum ESymbolFlags
		{
			None = 0x0,
			Inverted = 0x1,
		};

		public class CStatus
		{
			public abstract class CInternetProviderInfo
			{
				/// <summary>
				/// Every status frame reserves this many bytes for provider details, whichever
				/// provider it reports; with the sizes below that is max(6, 0, 0, 0) = 6.
				/// </summary>
				internal static int _MaxInfoSize
				{
					get
					{
						return new int[] { CInternetProviderInfoModem._InfoSize, CInternetProviderInfoWiFi._InfoSize, CInternetProviderInfoPC._InfoSize, CInternetProviderInfoEthernet._InfoSize }.Max();
					}
				}
				internal CInternetProviderInfo(byte[] data, ref int offset)
				{
				}
			};

			public class CInternetProviderInfoModem : CInternetProviderInfo
			{
				public enum EModemState
				{
					Unknown = 0x0,
					Initializing = 0x1,
					ATReady = 0x2,
					NotFound = 0x3,
					FullReady = 0x4,
				};

				public enum ESimCardState
				{
					Unknown = 0x0,
					Found = 0x1,
					NotFound = 0x2,
					PinRequired = 0x3,
					PukRequired = 0x4,
				};

				public enum ENetworkRegState
				{
					Searching = 0x0,
					Failed = 0x1,
					Registered = 0x2,
				};

				[Flags]
				public enum EFlags
				{
					IsRoaming = 0x1,
				};

				public EModemState ModemState { get; private set; }
				public ESimCardState SimCardState { get; private set; }
				public ENetworkRegState NetworkRegState { get; private set; }
				public EFlags Flags { get; private set; }
				public byte CurrentSIMSlot { get; private set; }
				public byte QSQ { get; private set; }

				internal static int _InfoSize { get { return 6; } }
				internal CInternetProviderInfoModem(byte[] data, ref int offset)
					: base(data, ref offset)
				{
					// The fields are read only when the full 6-byte area is present; otherwise all
					// stay at their zero defaults.
					if (data.Length >= offset + _MaxInfoSize)
					{
						ModemState = (EModemState)data[offset++];
						SimCardState = (ESimCardState)data[offset++];
						NetworkRegState = (ENetworkRegState)data[offset++];
						Flags = (EFlags)data[offset++];
						CurrentSIMSlot = data[offset++];
						QSQ = data[offset++];
					}
				}

				public override string ToString() { return string.Format("Modem - ModemState: {0}, SimCardState: {1}, NetworkRegState: {2}, Flags: {3}, CurrentSIMSlot: {4}, QSQ: {5}", ModemState, SimCardState, NetworkRegState, Flags, CurrentSIMSlot, QSQ); }
			};

			public class CInternetProviderInfoWiFi : CInternetProviderInfo
			{
				internal static int _InfoSize { get { return 0; } }
				internal CInternetProviderInfoWiFi(byte[] data, ref int offset)
					: base(data, ref offset)
				{
				}
				public override string ToString() { return string.Format("WiFi"); }
			};

			public class CInternetProviderInfoPC : CInternetProviderInfo
			{
				internal static int _InfoSize { get { return 0; } }
				internal CInternetProviderInfoPC(byte[] data, ref int offset)
					: base(data, ref offset)
				{
				}
				public override string ToString() { return string.Format("PC"); }
			};

			public class CInternetProviderInfoEthernet : CInternetProviderInfo
			{
				public bool IsEthernetCableConnected { get; private set; }
				public IPAddress IPAddress { get; private set; }

				internal static int _InfoSize { get { return 0; } }
				internal CInternetProviderInfoEthernet(byte[] data, ref int offset)
					: base(data, ref offset)
				{
					// Reads a one-byte cable flag and four address bytes, 5 of the 6 reserved
					// bytes.
					if (data.Length >= offset + _MaxInfoSize)
					{
						IsEthernetCableConnected = BitConverter.ToBoolean(data, offset++);
						byte[] ipaddress = new byte[4];
						Array.Copy(data, offset, ipaddress, 0, 4);
						offset += 4;
						// An all-zero address leaves IPAddress null.
						if (BitConverter.ToInt32(ipaddress, 0) != 0)
							IPAddress = new IPAddress(ipaddress);
					}
				}
				public override string ToString() { return string.Format("Ethernet"); }
			};

			public enum EInternetProvider
			{
				None = 0,
				Modem = 1,
				WiFi = 2,
				PC = 3,
				Ethernet = 4,
			};

			public enum EInternetAvailability
			{
				Searching = 0,
				Available = 1,
				NotAvailable = 2,
			};

			public CInternetProviderInfo CurrentInternetProviderInfo { get; private set; }
			public EInternetAvailability InternetAvailability { get; private set; }

			/// <summary>
			/// The frame is a provider byte, an availability byte and the fixed provider area, 2 +
			/// 6 = 8 bytes from offset. The caller's offset skips the whole area while the provider
			/// parser works on its own copy, so the end position does not depend on how much the
			/// parser reads. Data that is too short leaves offset unchanged and every property at
			/// its default.
			/// </summary>
			internal CStatus(byte[] data, ref int offset)
			{
				if (data.Length >= offset + sizeof(ushort) + CInternetProviderInfo._MaxInfoSize)
				{
					EInternetProvider internet_provider = (EInternetProvider)data[offset++];
					InternetAvailability = (EInternetAvailability)data[offset++];
					int internet_offset = offset;
					offset += CInternetProviderInfo._MaxInfoSize;
					// None or an unlisted provider value leaves CurrentInternetProviderInfo null,
					// which ToString shows as None.
					switch (internet_provider)
					{
						case EInternetProvider.Modem: CurrentInternetProviderInfo = new CInternetProviderInfoModem(data, ref internet_offset); break;
						case EInternetProvider.WiFi: CurrentInternetProviderInfo = new CInternetProviderInfoWiFi(data, ref internet_offset); break;
						case EInternetProvider.PC: CurrentInternetProviderInfo = new CInternetProviderInfoPC(data, ref internet_offset); break;
						case EInternetProvider.Ethernet: CurrentInternetProviderInfo = new CInternetProviderInfoEthernet(data, ref internet_offset); break;
					}
				}
			}

			public override string ToString()
			{
				return string.Format("InternetAvailability: {0}, {1}", InternetAvailability, CurrentInternetProviderInfo != null ? CurrentInternetProviderInfo.ToString() : "None");
			}
		};

		/// <summary>
		/// Each value is sent as one byte in a keyboard frame.
		/// </summary>
		public enum EKey
		{
			ArrowLeft = 0x00,
			ArrowRight = 0x01,
			ArrowUp = 0x02,
			ArrowDown = 0x03,
			SoftLeft = 0x04,
			SoftRight = 0x05,
			Home = 0x06,
			End = 0x07,
			PageUp = 0x08,
			PageDown = 0x09,

			AltTab = 0x0A,

			Zero = 0x0B,
			One = 0x0C,
			Two = 0x0D,
			Three = 0x0E,
			Four = 0x0F,
			Five = 0x10,
			Six = 0x11,
			Seven = 0x12,
			Eight = 0x13,
			Nine = 0x14,
			Comma = 0x15,
			Backspace = 0x16,
			Clear = 0x17,
			Enter = 0x18,
		};

		public static event Action<EScreenResolution, SSymbol[]> EventScreenFrameArrived;
		public static event Action<CStatus> EventStatusFrameArrived;

		/// <summary>
		/// Runs before the first use of any static member, so the handlers are in place before any
		/// request goes out through this class.
		/// </summary>
		static GALMERIX_RemoteControl()
		{
			GALMERIX_Stream.ChannelAsync.RegisterHandler(GALMERIX_Stream.ECommand.ASYNCRC_SCREEN_FRAME, _OnFrame_ScreenSymbols);
			GALMERIX_Stream.ChannelAsync.RegisterHandler(GALMERIX_Stream.ECommand.ASYNCRC_STATUS_FRAME, _OnFrame_Status);
		}
		private static void _ScreenFrameArrived(EScreenResolution screen_resolution, SSymbol[] symbols)
		{
			// Copying the delegate first keeps a concurrent unsubscribe from emptying it between
			// the null check and the call.
			Action<EScreenResolution, SSymbol[]> _event_screen_frame_arrived = EventScreenFrameArrived;
			if (_event_screen_frame_arrived != null)
				TaskEx.Run(() => { _event_screen_frame_arrived(screen_resolution, symbols); });
		}
		private static void _StatusFrameArrived(CStatus status)
		{
			Action<CStatus> _event_status_frame_arrived = EventStatusFrameArrived;
			if (_event_status_frame_arrived != null)
				TaskEx.Run(() => { _event_status_frame_arrived(status); });
		}
		/// <summary>
		/// Communication failures are swallowed, so every request is fire-and-forget and the caller
		/// gets no sign of a failed send.
		/// </summary>
		private static void _SendPackage(GALMERIX_Stream.EID id, GALMERIX_Stream.ECommand command, params byte[][] datas)
		{
			try
			{
				GALMERIX_Stream.CPackage package = new GALMERIX_Stream.CPackage(id, GALMERIX_Stream.EDirection.OUT, command, datas);
				GALMERIX_Stream.ChannelAsync.SendPackage(package, TaskName);
			}
			catch (GALMERIX_Stream.CCommunicationException) { }
		}
		private static void _OnFrame_ScreenSymbols(GALMERIX_Stream.EID id, byte[] data)
		{
			if (id == GALMERIX_Stream.EID.REQ && data.Length >= sizeof(byte))
			{
				EScreenResolution screen_resolution = (EScreenResolution)data[0];
				uint num_columns;
				uint num_rows;
				int num_compressed_columns;
				uint num_compressed_rows;
				#region _DecodeBits
				Func<byte[], int, ulong> _DecodeBits;
				switch (screen_resolution)
				{
					case EScreenResolution.HYBRID:
						{
							num_columns = 15;
							num_rows = 6;
							num_compressed_columns = 16;
							num_compressed_rows = 2;
							_DecodeBits = (packet, idx) => { return BitConverter.ToUInt16(packet, idx); };
						}; break;
					case EScreenResolution.NORMAL:
						{
							num_columns = 16;
							num_rows = 7;
							num_compressed_columns = 16;
							num_compressed_rows = 2;
							_DecodeBits = (packet, idx) => { return BitConverter.ToUInt16(packet, idx); };
						}; break;
					case EScreenResolution.DOUBLE:
						{
							num_columns = 32;
							num_rows = 15;
							num_compressed_columns = 32;
							num_compressed_rows = 4;
							_DecodeBits = (packet, idx) => { return BitConverter.ToUInt32(packet, idx); };
						}; break;
					case EScreenResolution.QUADDAMAGE:
						{
							num_columns = 64;
							num_rows = 31;
							num_compressed_columns = 64;
							num_compressed_rows = 8;
							_DecodeBits = (packet, idx) => { return BitConverter.ToUInt64(packet, idx); };
						}; break;
					default:
						{
							return;
						}
				}
				#endregion
				// For HYBRID this gives 15 × 6 + 16 = 106 symbols and 2 × (6 + 1) = 14 bitmask
				// bytes, one mask per row plus one for the command line; a 60-byte frame then
				// leaves 60 − 1 − 14 = 45 bytes of run-length stream.
				int num_total_symbols = (int)((num_columns * num_rows) + num_compressed_columns);
				uint compressed_bits_size = (num_compressed_rows * (num_rows + 1));
				int num_symbols = data.Length - sizeof(byte) - (int)compressed_bits_size;
				if (num_symbols <= num_total_symbols)
				{
					int data_idx = sizeof(byte);
					byte[] symbols = new byte[num_total_symbols];
					int symbol_idx = 0;
					// A write past the symbols buffer throws IndexOutOfRangeException, which is
					// caught below and drops the frame without raising the event.
					try
					{
						while (num_symbols > 0)
						{
							byte symbol = data[data_idx++]; num_symbols--;
							// A 0x00 byte starts a run: a count byte, where 0 means 256, and then
							// the symbol to repeat; for example 00 05 41 writes five 0x41 symbols.
							// A literal zero symbol can therefore only be sent as a run.
							if (symbol == 0x00)
							{
								// A marker without both following bytes ends decoding early.
								if (num_symbols < 2)
									break;
								uint size = data[data_idx++]; num_symbols--;
								if (size == 0x00) size = 0xFF + 1;
								byte serialized_symbol = data[data_idx++]; num_symbols--;
								while (size > 0)
								{
									symbols[symbol_idx++] = serialized_symbol;
									size--;
								}
							}
							else
							{
								symbols[symbol_idx++] = symbol;
							}
						}
						// Only a stream that decodes to exactly the expected symbol count is
						// accepted.
						if (symbol_idx == num_total_symbols)
						{
							SSymbol[] screen_symbols = new SSymbol[num_total_symbols];
							int symbol_i = 0;
							int decompress_idx = data_idx;
							int screen_i = 0;
							// The masks follow the stream, one per grid row, each
							// num_compressed_rows bytes long (2, 4 or 8, matching the width
							// _DecodeBits reads). Bit n, counted from the least significant, marks
							// column n as inverted, so in HYBRID a mask of 0x0005 inverts columns
							// 0 and 2.
							for (uint row = 0; row < num_rows; row++)
							{
								ulong block_compressed_bits = _DecodeBits(data, decompress_idx);
								decompress_idx += (int)num_compressed_rows;
								ulong bit = 0x00000001UL;
								for (uint column = 0; column < num_columns; column++, bit <<= 1)
								{
									screen_symbols[screen_i++] = new SSymbol(symbols[symbol_i++], (block_compressed_bits & bit) == 0x00000000UL ? ESymbolFlags.None : ESymbolFlags.Inverted);
								}
							}
							// The last mask covers the command-line row of num_compressed_columns
							// symbols, which is placed after the grid in screen_symbols.
							ulong cmdline_compressed_bits = _DecodeBits(data, decompress_idx);
							ulong cmdline_bit = 0x00000001UL;
							for (uint column = 0; column < num_compressed_columns; column++, cmdline_bit <<= 1)
							{
								screen_symbols[screen_i++] = new SSymbol(symbols[symbol_i++], (cmdline_compressed_bits & cmdline_bit) == 0x00000000UL ? ESymbolFlags.None : ESymbolFlags.Inverted);
							}

							_ScreenFrameArrived(screen_resolution, screen_symbols);
						}
					}
					catch (IndexOutOfRangeException) { }
				}
			}
		}
		private static void _OnFrame_Status(GALMERIX_Stream.EID id, byte[] data)
		{
			if (id == GALMERIX_Stream.EID.REQ)
			{
				int idx = 0;
				CStatus status = new CStatus(data, ref idx);
				// The status must fill the frame exactly, which is 8 bytes with the sizes above;
				// an empty payload also passes and delivers a CStatus with default values.
				if (idx == data.Length)
					_StatusFrameArrived(status);
			}
		}

		#region public API
		public static void RequestScreenFrame(bool is_force)
		{
			// The payload is one byte: 1 when is_force is set and 0 otherwise.
			_SendPackage(GALMERIX_Stream.EID.REQ, GALMERIX_Stream.ECommand.ASYNCRC_SCREEN_REQUEST, new[] { new[] { (byte)(is_force ? 1 : 0) } });
		}
		public static void RequestStatusFrame(bool is_force)
		{
			_SendPackage(GALMERIX_Stream.EID.REQ, GALMERIX_Stream.ECommand.ASYNCRC_STATUS_REQUEST, new[] { new[] { (byte)(is_force ? 1 : 0) } });
		}
		public static void SendKeyPress(EKey key)
		{
			_SendPackage(GALMERIX_Stream.EID.REQ, GALMERIX_Stream.ECommand.ASYNCRC_KEYBOARD_FRAME, new[] { new[] { (byte)key } });
		}
		public static void SendKeyPresses(params EKey[] keys)
		{
			// All keys go in one keyboard frame, one byte per key, in the given order.
			_SendPackage(GALMERIX_Stream.EID.REQ, GALMERIX_Stream.ECommand.ASYNCRC_KEYBOARD_FRAME, new[] { keys.Select(key => (byte)key).ToArray() });
		}
		#endregion
	};
};
