/*
 * Browses and changes a remote terminal's file system from the host. Packets go out through
 * ChannelTerminal, and the fixed binary replies are parsed into volume and file records. Volumes
 * and directory listings are cached on first use in dictionaries keyed by lowercase name, and
 * operations on CVolume and CFileDirectory send their command, then patch the cached listing.
 * Multi-packet commands open a random session id, step with NEXT, close with CAN, and are wrapped
 * in RESET requests under a per-command lock. Each failure becomes a prompt whose CConfirmation
 * answer decides retry or abort, and a watcher flags edits to local copies kept in a temp folder.
 */
namespace BrineVex.FileExplorer {
	using System;
	using System.Linq;
	using System.Collections.Generic;
	using System.IO;
	using System.Threading;
	using BrineVex.Stream;
	using static BrineVex.Stream.GALMERIX_Stream;

	public static class GALMERIX_FileExplorer {
		/// <summary>
		/// Identifies this module to ChannelTerminal.Request and to every exception thrown for a
		/// malformed response.
		/// </summary>
		public static readonly string	TaskName							= "_sysFileExplorer";
		/// <summary>
		/// Per-user temp root built from the Windows Forms company and product names. The static
		/// constructor creates its two subfolders below, and ClearCachedFiles empties the whole
		/// tree.
		/// </summary>
		public static readonly string	TempFolder							= Path.Combine(Path.GetTempPath(), System.Windows.Forms.Application.CompanyName, System.Windows.Forms.Application.ProductName);
		public static readonly string	TempDragAndDropFolder				= Path.Combine(TempFolder, "FileExplorerDragAndDrop");
		/// <summary>
		/// Holds local copies of terminal files registered by AddWatchedFile. Each terminal path
		/// maps here with its volume colon removed, and the watcher created in the static
		/// constructor observes this folder recursively.
		/// </summary>
		public static readonly string	TempWatchedFolder					= Path.Combine(TempFolder, "FileExplorerWatched");

		/// <summary>
		/// Created once in the static constructor; ClearCachedFiles switches its events off.
		/// </summary>
		private static FileSystemWatcher	_file_system_watcher			= null;
		/// <summary>
		/// The same CFSWEntry objects are indexed twice: by lowercased local path here, for watcher
		/// events, and by lowercased terminal path in the next dictionary, for AddWatchedFile and
		/// GetChangedFiles. Both are only touched under _mutex_fsw_entries.
		/// </summary>
		private static Dictionary<string, CFSWEntry> _dict_fsw_entries_local		= new Dictionary<string, CFSWEntry>();
		private static Dictionary<string, CFSWEntry> _dict_fsw_entries_terminal	= new Dictionary<string, CFSWEntry>();
		/// <summary>
		/// Volume cache keyed by volume number. Null means not loaded, so the next
		/// GetDictChildVolumes fetches the list from the terminal.
		/// </summary>
		private static Dictionary<byte, CVolume> _dict_child_volumes		= null;

		/* if several tasks from current `FileExplorer' class contend for a resource */
		private static readonly object		_mutex_fsw_entries					= new object();
		/// <summary>
		/// Each command lock below spans one whole terminal session (reset, open, steps, close,
		/// reset), so two sessions of the same command from this process never interleave their
		/// packets. Different commands use different locks and can overlap.
		/// </summary>
		private static readonly object		_mutex_cmd_getdirectorycontent		= new object();
		private static readonly object		_mutex_cmd_file_io					= new object();
		private static readonly object		_mutex_cmd_file_local_copy_or_move	= new object();
		private static readonly object		_mutex_child_volumes 				= new object();

		/// <summary>
		/// Same as GetDictChildVolumes with no confirmation object, so a connection problem during
		/// the first load aborts without prompting.
		/// </summary>
		public static Dictionary<byte, CVolume> DictChildVolumes {
			get {
				return GALMERIX_FileExplorer.GetDictChildVolumes(null);
			}
		}

		/// <summary>
		/// Maps the five Windows attribute bits that have a terminal counterpart; others, such as
		/// Compressed or Temporary, are dropped. Example: ReadOnly|Archive gives AM_RDO|AM_ARC,
		/// value 0x21, and Windows System maps to AM_WRO.
		/// </summary>
		public static EAttributes ConverAttribute(FileAttributes attrs) {
			EAttributes	attrs_result	= EAttributes.None;

			if ((attrs & FileAttributes.Archive) == FileAttributes.Archive) {
				attrs_result |= EAttributes.AM_ARC;
			}
			if ((attrs & FileAttributes.Directory) == FileAttributes.Directory) {
				attrs_result |= EAttributes.AM_DIR;
			}
			if ((attrs & FileAttributes.Hidden) == FileAttributes.Hidden) {
				attrs_result |= EAttributes.AM_HID;
			}
			if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {
				attrs_result |= EAttributes.AM_RDO;
			}
			if ((attrs & FileAttributes.System) == FileAttributes.System) {
				attrs_result |= EAttributes.AM_WRO;
			}
			return attrs_result;
		}
		/// <summary>
		/// Inverse of the mapping above. The result starts from Normal and flags are OR-ed onto it,
		/// so Normal stays set alongside any mapped bits. AM_VOL and the other unmapped bits are
		/// ignored.
		/// </summary>
		public static FileAttributes ConverAttribute(EAttributes attrs) {
			FileAttributes	attrs_result	= FileAttributes.Normal;

			if ((attrs & EAttributes.AM_ARC) == EAttributes.AM_ARC) {
				attrs_result |= FileAttributes.Archive;
			}
			if ((attrs & EAttributes.AM_DIR) == EAttributes.AM_DIR) {
				attrs_result |= FileAttributes.Directory;
			}
			if ((attrs & EAttributes.AM_HID) == EAttributes.AM_HID) {
				attrs_result |= FileAttributes.Hidden;
			}
			if ((attrs & EAttributes.AM_RDO) == EAttributes.AM_RDO) {
				attrs_result |= FileAttributes.ReadOnly;
			}
			if ((attrs & EAttributes.AM_WRO) == EAttributes.AM_WRO) {
				attrs_result |= FileAttributes.System;
			}
			return attrs_result;
		}
		/// <summary>
		/// Eight-byte wire form of a terminal timestamp with centisecond resolution. The field
		/// order is fixed by GetBytes and by the parsing constructor, which must stay in step with
		/// each other.
		/// </summary>
		public struct STimeDate: IEquatable<STimeDate> {
			/// <summary>
			/// Six single-byte fields plus a two-byte year.
			/// </summary>
			internal static int		StructSize	=> 1 + 1 + 1 + 1 + 1 + 1 + 2;

			public byte				CentiSecond { get; private set; }
			public byte				Second { get; private set; }
			public byte				Minute { get; private set; }
			public byte				Hour { get; private set; }
			public byte				Day { get; private set; }
			public byte				Month { get; private set; }
			public ushort			Year { get; private set; }

			/// <summary>
			/// Milliseconds are truncated to hundredths: 789 ms becomes CentiSecond 78, and
			/// GetTimeStamp later yields 780 ms.
			/// </summary>
			public STimeDate(DateTime timestamp) {
				this = new STimeDate() {
					CentiSecond	= (byte) (timestamp.Millisecond / 10),
					Second		= (byte) timestamp.Second,
					Minute		= (byte) timestamp.Minute,
					Hour		= (byte) timestamp.Hour,
					Day			= (byte) timestamp.Day,
					Month		= (byte) timestamp.Month,
					Year		= (ushort) timestamp.Year,
				};
			}
			/// <summary>
			/// Reads eight bytes at offset and advances offset past them, so several records can be
			/// parsed from one payload in sequence. The length check runs before any byte is read.
			/// </summary>
			internal STimeDate(CPackage package_response, ref int offset) {
				this = new STimeDate();
				byte[] data = package_response.Data;
				if (data.Length < offset + STimeDate.StructSize) {
					throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, package_response);
				}
				this.CentiSecond	= data[offset++];
				this.Second			= data[offset++];
				this.Minute			= data[offset++];
				this.Hour			= data[offset++];
				this.Day			= data[offset++];
				this.Month			= data[offset++];
				// The year uses BitConverter's byte order, matching GetBytes on the same machine.
				this.Year			= BitConverter.ToUInt16(data, offset);
										  offset += 2;
			}

			/// <summary>
			/// All fields are zero. Download passes this value because the time is only sent for
			/// writes. Passing it to GetTimeStamp throws, since a month and day of zero are not
			/// valid for DateTime.
			/// </summary>
			public static STimeDate	Absent	=> new STimeDate();
			public static STimeDate	Now	=> new STimeDate(DateTime.Now);

			/// <summary>
			/// Throws ArgumentOutOfRangeException for values DateTime rejects, such as the all-zero
			/// Absent value or a month above 12; CFileInfo catches this.
			/// </summary>
			public DateTime GetTimeStamp() {
				return new DateTime(this.Year, this.Month, this.Day, this.Hour, this.Minute, this.Second, this.CentiSecond * 10);
			}
			/// <summary>
			/// Layout: bytes 0 to 5 hold centisecond, second, minute, hour, day and month; bytes 6
			/// and 7 hold the year.
			/// </summary>
			public byte[] GetBytes() {
				byte[]	data	= new byte[StructSize];

				data[0] = this.CentiSecond;
				data[1] = this.Second;
				data[2] = this.Minute;
				data[3] = this.Hour;
				data[4] = this.Day;
				data[5] = this.Month;
				BitConverter.GetBytes(this.Year).CopyTo(data, 6);
				return data;
			}


			public static bool operator == (STimeDate x, STimeDate y) {
				return x.Equals(y);
			}
			public static bool operator != (STimeDate x, STimeDate y) {
				return !x.Equals(y);
			}

			public override int GetHashCode() {
				return base.GetHashCode();
			}
			/// <summary>
			/// Any boxed STimeDate compares field by field; any other object, including null, gives
			/// false.
			/// </summary>
			public override bool Equals(object obj) {
				STimeDate?	other	= obj as STimeDate?;

				if (!other.HasValue) {
					return false;
				}
				return Equals(other.Value);
			}
			public bool Equals(STimeDate other) {
				return this.CentiSecond == other.CentiSecond
						&&
						this.Second == other.Second
						&&
						this.Minute == other.Minute
						&&
						this.Hour == other.Hour
						&&
						this.Day == other.Day
						&&
						this.Month == other.Month
						&&
						this.Year == other.Year;
			}
		}

		/// <summary>
		/// Tracks one terminal file mirrored into TempWatchedFolder: where both copies live, and
		/// what the watcher last saw happen to the local copy.
		/// </summary>
		public class CFSWEntry {
			public enum EState {
				Intact,
				Changed,
				Removed,
				New,
			}

			/// <summary>
			/// Watcher events for this entry are ignored until this moment. The constructor sets it
			/// one day ahead, so the entry stays inactive until a caller moves it earlier.
			/// </summary>
			public DateTime		DateTimeActiveFrom {
				get;
				set;
			}
			public string		FullPathLocal {
				get;
				private set;
			}
			public string		FullPathTerminal {
				get;
				private set;
			}
			/// <summary>
			/// Set by the watcher handlers. GetChangedFiles reports entries in Changed and resets
			/// them to Intact; New and Removed are left for other readers.
			/// </summary>
			public EState		State {
				get;
				internal set;
			}

			public CFSWEntry(string full_path_local, string full_path_terminal) {
				this.FullPathLocal		= full_path_local;
				this.FullPathTerminal	= full_path_terminal;
				this.DateTimeActiveFrom	= DateTime.Now + new TimeSpan(1, 0, 0, 0);
				this.State				= EState.Intact;
			}
		}

		/// <summary>
		/// Asks the user, through a supplied callback, how to handle one problem, and remembers the
		/// answers per error kind.
		/// </summary>
		public class CConfirmation {
			[Flags]
			public enum EConfirmResult {
				None	= 0,
				Yes		= 1,
				Skip	= 2,
				Retry	= 4,
				Abort	= 8,
				Mask	= 127,
				ToAll	= 128,
			}
			public enum EIcon {
				None		= 0,
				Information	= 1,
				Question	= 2,
				Warning		= 3,
				Error		= 4,
			}
			/// <summary>
			/// Confirm keys its memory by this value, so an answer given with ToAll applies to
			/// every later token with the same error, whatever its message or path.
			/// </summary>
			public enum EError {
				Unknown						= 0,
				ConnectionNotEstablished	= 1,
				ResponseTimeout				= 2,
				DirectoryAlreadyExists		= 3,
				FileAlreadyExists			= 4,
				FileIsReadOnly				= 5,
				DirectoryIsReadOnly			= 6,
				FileIsWriteOnly				= 7,
				ReadonlyItemDeletion		= 8,
				HidenChildDirectoryDeletion	= 9,
				NotEmptyDirectoryDeletion	= 10,
				ConfirmDeletion				= 11,
				FileAlreadyExistsInsteadOfDirecotry	= 12,
				DirectoryAlreadyExistsInsteadOfFile	= 13,
				CannotOpenLocalFile			= 14,
				CannotDeleteLocalFile		= 15,
				CannotReadLocalFile			= 16,
				CannotWriteLocalFile		= 17,
				/// <summary>
				/// Every terminal file-system result code shares this one value, so a standing
				/// answer covers all of them.
				/// </summary>
				FR_GENERIC					= 18,	// See `EFileResult' enumeration in this file
			}
			/// <summary>
			/// Describes a single prompt: the icon, the error kind, the answers the dialog may
			/// offer, and the text to show.
			/// </summary>
			public struct SConfirmationToken {
				public EIcon	Icon {
					get;
					private set;
				}
				public EError	Error {
					get;
					private set;
				}
				/// <summary>
				/// Bit set of EConfirmResult values. The dialog callback decides how to present it;
				/// Confirm does not check the returned answer against it.
				/// </summary>
				public EConfirmResult	AcceptableResults {
					get;
					private set;
				}
				public string	Message {
					get;
					private set;
				}

				public SConfirmationToken(EIcon icon, EError error, EConfirmResult acceptable_results, string message) {
					this	= new SConfirmationToken();
					this.Icon				= icon;
					this.Error				= error;
					this.AcceptableResults	= acceptable_results;
					this.Message			= message;
				}
			}

			/// <summary>
			/// Receives the token and the last answer given for the same error (None if there was
			/// none), and returns the user's answer, possibly with ToAll.
			/// </summary>
			private Func<SConfirmationToken, EConfirmResult, EConfirmResult>		_act_confirm_dialog		= null;
			/// <summary>
			/// Last answer per error kind, handed to the dialog on the next prompt of that kind.
			/// </summary>
			private Dictionary<EError, EConfirmResult> _dict_accept_button	= new Dictionary<EError, EConfirmResult>();
			/// <summary>
			/// Answers given with ToAll. Only Yes and Skip are stored, so Retry or Abort with ToAll
			/// is still asked again next time.
			/// </summary>
			private Dictionary<EError, EConfirmResult> _dict_confirmed_to_all	= new Dictionary<EError, EConfirmResult>();

			/// <summary>
			/// Carries the prompt that was shown and the answer received. Callers catch it and
			/// inspect ConfirmResult; for example, _RequestPackageDefault re-sends when it is
			/// Retry.
			/// </summary>
			public class CAggregateException: Exception {
				public SConfirmationToken	ConfirmationToken {
					get;
					private set;
				}
				public EConfirmResult	ConfirmResult {
					get;
					private set;
				}

				public CAggregateException(Exception inner_exception, SConfirmationToken confirmation_token, EConfirmResult confirm_result): base(confirmation_token.Message, inner_exception) {
					this.ConfirmationToken	= confirmation_token;
					this.ConfirmResult		= confirm_result;
				}
			}

			public CConfirmation(Func<SConfirmationToken, EConfirmResult, EConfirmResult> act_confirm_dialog) {
				if (act_confirm_dialog == null) {
					throw new ArgumentNullException("act_confirm_dialog");
				}
				this._act_confirm_dialog	= act_confirm_dialog;
			}

			/// <summary>
			/// Returns a stored ToAll answer without showing anything. Otherwise it calls the
			/// dialog with the previous answer for that error kind, strips ToAll, stores Yes or
			/// Skip as a standing answer, and records the result as the next default. Example: the
			/// dialog returns Skip|ToAll (130), which becomes 2 = Skip and is stored, so the next
			/// token with the same error returns Skip at once.
			/// </summary>
			public EConfirmResult Confirm(SConfirmationToken confirmation_token) {
				EConfirmResult	result_accept;

				if (!this._dict_confirmed_to_all.TryGetValue(confirmation_token.Error, out result_accept)) {
					this._dict_accept_button.TryGetValue(confirmation_token.Error, out EConfirmResult result_asked);
					EConfirmResult	result_confirmed	= this._act_confirm_dialog(confirmation_token, result_asked);

					if ((result_confirmed & EConfirmResult.ToAll) == EConfirmResult.ToAll) {
						result_confirmed &= EConfirmResult.Mask;
						if (result_confirmed == EConfirmResult.Yes || result_confirmed == EConfirmResult.Skip) {
							// Add cannot meet a duplicate key here, because the TryGetValue above
							// found none.
							this._dict_confirmed_to_all.Add(confirmation_token.Error, result_confirmed);
						}
					}
					result_accept		= result_confirmed;
					this._dict_accept_button[confirmation_token.Error]	= result_accept;
				}
				return result_accept;
			}

			/// <summary>
			/// Localized short text per error kind. Unknown, ConfirmDeletion and FR_GENERIC have no
			/// case and give null.
			/// </summary>
			public static string GetErrorDescription(EError error) {
				switch (error) {
					case EError.ConnectionNotEstablished:
						return GALMERIX_Localization.GetCurrentLocalization("Connection not established");

					case EError.ResponseTimeout:
						return GALMERIX_Localization.GetCurrentLocalization("Response timeout");

					case EError.DirectoryAlreadyExists:
						return GALMERIX_Localization.GetCurrentLocalization("Path already exists");

					case EError.FileAlreadyExists:
						return GALMERIX_Localization.GetCurrentLocalization("File already exists");

					case EError.FileIsReadOnly:
						return GALMERIX_Localization.GetCurrentLocalization("File is read only");

					case EError.DirectoryIsReadOnly:
						return GALMERIX_Localization.GetCurrentLocalization("Directory is read only");

					case EError.FileIsWriteOnly:
						return GALMERIX_Localization.GetCurrentLocalization("File is write only");

					case EError.ReadonlyItemDeletion:
						return GALMERIX_Localization.GetCurrentLocalization("Item is readonly");

					case EError.HidenChildDirectoryDeletion:
						return GALMERIX_Localization.GetCurrentLocalization("Directory contains hidden item(s)");

					case EError.NotEmptyDirectoryDeletion:
						return GALMERIX_Localization.GetCurrentLocalization("Directory not empty");

					case EError.FileAlreadyExistsInsteadOfDirecotry:
						return GALMERIX_Localization.GetCurrentLocalization("File already exists instead of directory");

					case EError.DirectoryAlreadyExistsInsteadOfFile:
						return GALMERIX_Localization.GetCurrentLocalization("Directory already exists instead of file");

					case EError.CannotOpenLocalFile:
						return GALMERIX_Localization.GetCurrentLocalization("Cannot open local file");

					case EError.CannotReadLocalFile:
						return GALMERIX_Localization.GetCurrentLocalization("Cannot read from local file");

					case EError.CannotWriteLocalFile:
						return GALMERIX_Localization.GetCurrentLocalization("Cannot write to local file");

					case EError.CannotDeleteLocalFile:
						return GALMERIX_Localization.GetCurrentLocalization("Cannot delete local file");

					default: return null;
				}
			}
		}

		/// <summary>
		/// Base of records parsed from a response payload. Each subclass reads its fields at offset
		/// and advances it, and StructSize is the fixed part that must be present before reading
		/// starts.
		/// </summary>
		public abstract class CEntry {
			/// <summary>
			/// Free slot for caller data; nothing in this file reads or writes it.
			/// </summary>
			public object			Tag {
				get;
				set;
			}

			/// <summary>
			/// Does no parsing; the parameters only let subclasses chain through it.
			/// </summary>
			internal CEntry(CPackage package_response, ref int offset) {
			}

			internal abstract int	StructSize { get; }
		}
		/// <summary>
		/// Volume record: number (1 byte), then total and free space (8 bytes each), 17 bytes in
		/// all.
		/// </summary>
		public class CVolumeInfo: CEntry {
			public byte		Volume {
				get;
				private set;
			}
			public ulong	SpaceTotal {
				get;
				private set;
			}
			public ulong	SpaceFree {
				get;
				private set;
			}

			internal CVolumeInfo(CPackage package_response, ref int offset): base(package_response, ref offset) {
				byte[]	data = package_response.Data;

				// if we don't know the length of the structre we cannot parse it
				if (data.Length < offset + this.StructSize) {
					throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, package_response);
				}

				// The space values use BitConverter's byte order, like every other multi-byte
				// field in these payloads.
				this.Volume	 	= data[offset++];
				this.SpaceTotal	= BitConverter.ToUInt64(data, offset); offset += 8;
				this.SpaceFree	= BitConverter.ToUInt64(data, offset); offset += 8;
			}

			internal override int	StructSize	=> 1 + 8 + 8;
		}
		/// <summary>
		/// File or directory record: STimeDate (8), size (8), name length (2), attributes (1), then
		/// the name bytes. A five-byte name gives 19 + 5 = 24 bytes.
		/// </summary>
		public class CFileInfo: CEntry {
			public STimeDate	TimeDate {
				get;
				private set;
			}
			public DateTime		TimeStamp {
				get;
				private set;
			}
			public ulong		Size {
				get;
				private set;
			}
			public EAttributes	Attributes {
				get;
				private set;
			}
			public string		Name {
				get;
				private set;
			}

			internal CFileInfo(CPackage package_response, ref int offset): base(package_response, ref offset) {
				byte[]	data = package_response.Data;

				// if we don't know the length of the structre we cannot parse it
				if (data.Length < offset + this.StructSize) {
					throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, package_response);
				}

				// Parsed through the STimeDate constructor, which advances offset by 8 on its own.
				this.TimeDate		= new STimeDate(package_response, ref offset);
				try {
					this.TimeStamp		= this.TimeDate.GetTimeStamp();
				}
				catch (Exception) {
					// Terminal times that DateTime cannot hold fall back to tick 0 instead of
					// failing the whole record.
					this.TimeStamp		= new DateTime(0L);
				}
				this.Size			= BitConverter.ToUInt64(data, offset); 
										  offset += 8;
				// The name length comes before the attributes byte on the wire, while the name
				// itself follows the attributes.
				ushort	name_length	= BitConverter.ToUInt16(data, offset);
										  offset += 2;
				{
					// The raw byte is cast directly, so bits without a named EAttributes value are
					// kept as they are.
					this.Attributes	= (EAttributes) data[offset++];

					// but if we know its string size we can fully check it
					if (data.Length < offset + name_length) {
						throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, package_response);
					}

					// Encoding is the member brought in by the static import of GALMERIX_Stream,
					// and it is used for every name and path in both directions.
					this.Name		= Encoding.GetString(data, offset, name_length);
										  offset += name_length;
				}
			}

			internal override int	StructSize	=> STimeDate.StructSize + 8 + 2 + 1;
		}
		/// <summary>
		/// Common base of a volume and a file or directory. It holds the lazily loaded child
		/// listing and implements the operations that put items into this item as a directory.
		/// </summary>
		public abstract class CItem {
			/// <summary>
			/// Children keyed by lowercased name; null until first needed, or after
			/// DiscardDictChildFileDirectories.
			/// </summary>
			private Dictionary<string, CFileDirectory> _dict_child_filedirectories = null;
			private object						_mutex_child_filedirectories		= new object();
			/// <summary>
			/// Held for the whole enumeration of GetAllChildFiles, including across its yields.
			/// </summary>
			private object						_mutex_all_child_files				= new object();

			public abstract string		Name { get; }
			public abstract string		FullPath { get; }
			public abstract EAttributes	Attributes { get; }
			public abstract bool		IsDirectory { get; }
			public abstract CVolume		Volume { get; }

			/// <summary>
			/// Loads with no confirmation and no cancellation, so any terminal failure here aborts
			/// instead of prompting.
			/// </summary>
			public Dictionary<string, CFileDirectory>	DictChildFileDirectories {
				get {
					return this.GetDictChildFileDirectories(null, CancellationToken.None);
				}
			}
			public bool					HasChildDirectories {
				get {
					return this.DictChildFileDirectories.Any(pair_child => pair_child.Value.IsDirectory);
				}
			}
			/// <summary>
			/// Lazy: nothing is fetched until the sequence is enumerated.
			/// </summary>
			public IEnumerable<CFileDirectory>	AllChildFiles {
				get {
					return this.GetAllChildFiles(null, CancellationToken.None);
				}
			}

			internal CItem() {
			}
		
			/// <summary>
			/// The _CT_ helpers build the prompts used by the checks and transfers below. Each
			/// formats the path into localized text. Conflicts accept Yes, Retry or Abort; hard
			/// errors accept only Retry or Abort.
			/// </summary>
			internal static CConfirmation.SConfirmationToken	_CT_FileAlreadyExistsInsteadOfDirecotry(string item_path) {
				return new CConfirmation.SConfirmationToken (
							CConfirmation.EIcon.Warning,
							CConfirmation.EError.FileAlreadyExistsInsteadOfDirecotry,
							CConfirmation.EConfirmResult.Yes | CConfirmation.EConfirmResult.Retry | CConfirmation.EConfirmResult.Abort,
							string.Format(GALMERIX_Localization.GetCurrentLocalization("Directory \"`\" cannot be created because there is a file with the same name.\nDo you wish to delete existing file and create a directory instead of it?"), item_path)
						);
			}
			internal static CConfirmation.SConfirmationToken	_CT_DirectoryAlreadyExistsInsteadOfFile(string item_path) {
				return new CConfirmation.SConfirmationToken (
							CConfirmation.EIcon.Warning,
							CConfirmation.EError.DirectoryAlreadyExistsInsteadOfFile,
							CConfirmation.EConfirmResult.Yes | CConfirmation.EConfirmResult.Retry | CConfirmation.EConfirmResult.Abort,
							string.Format(GALMERIX_Localization.GetCurrentLocalization("File \"`\" cannot be created because there is a directory with the same name.\nDo you wish to delete existing directory and create a file instead of it?"), item_path)
						);
			}
			internal static CConfirmation.SConfirmationToken	_CT_FileAlreadyExists(string item_path) {
				return new CConfirmation.SConfirmationToken (
							CConfirmation.EIcon.Warning,
							CConfirmation.EError.FileAlreadyExists,
							CConfirmation.EConfirmResult.Yes | CConfirmation.EConfirmResult.Retry | CConfirmation.EConfirmResult.Abort,
							string.Format(GALMERIX_Localization.GetCurrentLocalization("File \"`\" already exists. Do you wish to overwrite it?"), item_path)
						);
			}
			internal static CConfirmation.SConfirmationToken	_CT_DirectoryAlreadyExists(string item_path) {
				return new CConfirmation.SConfirmationToken (
							CConfirmation.EIcon.Warning,
							CConfirmation.EError.DirectoryAlreadyExists,
							CConfirmation.EConfirmResult.Yes | CConfirmation.EConfirmResult.Retry | CConfirmation.EConfirmResult.Abort,
							string.Format(GALMERIX_Localization.GetCurrentLocalization("Directory \"`\" already exists. Do you wish to overwrite it?"), item_path)
						);
			}
			internal static CConfirmation.SConfirmationToken	_CT_FileIsReadOnly(string item_path) {
				return new CConfirmation.SConfirmationToken (
							CConfirmation.EIcon.Error,
							CConfirmation.EError.FileIsReadOnly,
							CConfirmation.EConfirmResult.Retry | CConfirmation.EConfirmResult.Abort,
							string.Format(GALMERIX_Localization.GetCurrentLocalization("File \"`\" is read only."), item_path)
						);
			}
			internal static CConfirmation.SConfirmationToken	_CT_DirectoryIsReadOnly(string item_path) {
				return new CConfirmation.SConfirmationToken (
							CConfirmation.EIcon.Error,
							CConfirmation.EError.DirectoryIsReadOnly,
							CConfirmation.EConfirmResult.Retry | CConfirmation.EConfirmResult.Abort,
							string.Format(GALMERIX_Localization.GetCurrentLocalization("Directory \"`\" is read only."), item_path)
						);
			}
			internal static CConfirmation.SConfirmationToken	_CT_FileIsWriteOnly(string item_path) {
				return new CConfirmation.SConfirmationToken (
							CConfirmation.EIcon.Error,
							CConfirmation.EError.FileIsWriteOnly,
							CConfirmation.EConfirmResult.Retry | CConfirmation.EConfirmResult.Abort,
							string.Format(GALMERIX_Localization.GetCurrentLocalization("File \"`\" is write only."), item_path)
						);
			}
			/// <summary>
			/// The reason is the exception message and is appended on its own line after the path.
			/// </summary>
			internal static CConfirmation.SConfirmationToken	_CT_CannotOpenLocalFile(string item_path, string reason) {
				return new CConfirmation.SConfirmationToken (
							CConfirmation.EIcon.Error,
							CConfirmation.EError.CannotOpenLocalFile,
							CConfirmation.EConfirmResult.Retry | CConfirmation.EConfirmResult.Abort,
							string.Format("{0} \"{1}\":\n{2}", GALMERIX_Localization.GetCurrentLocalization("Cannot open local file"), item_path, reason)
						);
			}
			internal static CConfirmation.SConfirmationToken	_CT_CannotReadLocalFile(string item_path, string reason) {
				return new CConfirmation.SConfirmationToken (
							CConfirmation.EIcon.Error,
							CConfirmation.EError.CannotReadLocalFile,
							CConfirmation.EConfirmResult.Retry | CConfirmation.EConfirmResult.Abort,
							string.Format("{0} \"{1}\":\n{2}", GALMERIX_Localization.GetCurrentLocalization("Cannot read from local file"), item_path, reason)
						);
			}
			internal static CConfirmation.SConfirmationToken	_CT_CannotWriteLocalFile(string item_path, string reason) {
				return new CConfirmation.SConfirmationToken (
							CConfirmation.EIcon.Error,
							CConfirmation.EError.CannotWriteLocalFile,
							CConfirmation.EConfirmResult.Retry | CConfirmation.EConfirmResult.Abort,
							string.Format("{0} \"{1}\":\n{2}", GALMERIX_Localization.GetCurrentLocalization("Cannot write to local file"), item_path, reason)
						);
			}
			internal static CConfirmation.SConfirmationToken	_CT_CannotDeleteLocalFile(string item_path, string reason) {
				return new CConfirmation.SConfirmationToken (
							CConfirmation.EIcon.Error,
							CConfirmation.EError.CannotDeleteLocalFile,
							CConfirmation.EConfirmResult.Retry | CConfirmation.EConfirmResult.Abort,
							string.Format("{0} \"{1}\":\n{2}", GALMERIX_Localization.GetCurrentLocalization("Cannot delete local directory"), item_path, reason)
						);
			}

			/// <summary>
			/// Reduces a host file name to what the terminal accepts. Invalid characters and spaces
			/// are removed, the base name loses inner dots and is cut to 8 characters, and the
			/// extension is cut to a dot plus three. Example: "My report.final.docx" becomes
			/// "Myreport.final.docx", base "Myreportfinal" becomes "Myreport", ".docx" becomes
			/// ".doc", and the result is "Myreport.doc". A name without an extension keeps only the
			/// base.
			/// </summary>
			internal static string		_GetCompatableName(string filename) {
				foreach (char invchar in Path.GetInvalidFileNameChars()) {
					filename		= filename.Replace(invchar.ToString(), "");
				}
				filename			= filename.Replace(" ", "");		// terminal can accept names without spaces

				string	name		= Path.GetFileNameWithoutExtension(filename);
						name		= name.Replace(".", "");				// terminal can accept names without inner dots
				if (name.Length > 8) {
					name			= name.Substring(0, 8);
				}
				string	ext			= Path.GetExtension(filename);
				if (ext.Length > 4) {
					ext				= ext.Substring(0, 4);
				}
				if (ext.StartsWith(".")) {		// terminal can't except (or mb misunderstand) exts not started with "."
					name			+= ext;
				}

				return name;
			}
			/// <summary>
			/// Tests this item's own read-only bit. When the bit is set, the method always throws,
			/// carrying the user's answer (Abort with no confirmation object) so the caller can
			/// tell Retry from Abort; it never lets the operation continue.
			/// </summary>
			internal void				_CheckItemForReadonly(CConfirmation confirmation) {
				if ((this.Attributes & EAttributes.AM_RDO) == EAttributes.AM_RDO) {
					CConfirmation.SConfirmationToken	confirmation_token		= (this.IsDirectory) ? _CT_DirectoryIsReadOnly(this.FullPath) : _CT_FileIsReadOnly(this.FullPath);
					throw new CConfirmation.CAggregateException(null, confirmation_token, confirmation?.Confirm(confirmation_token) ?? CConfirmation.EConfirmResult.Abort);
				}
			}
			/// <summary>
			/// Same pattern for the AM_WRO bit, which the prompt calls write only. It is used
			/// before a terminal file's content is read.
			/// </summary>
			internal void				_CheckFileForWriteonly(CConfirmation confirmation) {
				if ((this.Attributes & EAttributes.AM_WRO) == EAttributes.AM_WRO) {
					CConfirmation.SConfirmationToken	confirmation_token		= _CT_FileIsWriteOnly(this.FullPath);
					throw new CConfirmation.CAggregateException(null, confirmation_token, confirmation?.Confirm(confirmation_token) ?? CConfirmation.EConfirmResult.Abort);
				}
			}
			/// <summary>
			/// Shared pre-check for putting a child named item_name into this directory. It
			/// rewrites item_name to the compatible form, builds the terminal path, and looks the
			/// name up in the child cache. A child of the other kind is deleted after a Yes, and a
			/// same-kind child may prompt for overwrite. Returns the existing same-kind child, or
			/// null when the name is free or was cleared.
			/// </summary>
			internal CFileDirectory		_CheckForExistingTerminalItem(CConfirmation confirmation, CancellationToken cancellation_token, bool is_directory, ref string item_name, out string _terminal_item_path, out Dictionary<string, CFileDirectory> dict_child_file_directories_local, ref bool ask_to_overwrite) {
				item_name						= _GetCompatableName(item_name);
				// Terminal paths are backslash-joined: "1:\LOGS" and "a.txt" give "1:\LOGS\a.txt".
				// The cache key is lowercased separately.
				_terminal_item_path				= string.Format("{0}\\{1}", this.FullPath, item_name);

				CFileDirectory					item_existing;
				CConfirmation.SConfirmationToken	confirmation_token;
				CConfirmation.EConfirmResult		confirm_result;
				// Loops only on Retry; every other path either breaks or throws.
				while (true) {
					cancellation_token.ThrowIfCancellationRequested();
					dict_child_file_directories_local	= this.GetDictChildFileDirectories(confirmation, cancellation_token);
					// Looked up by lowercased name, matching how the cache is keyed.
					if (dict_child_file_directories_local.TryGetValue(item_name.ToLower(), out item_existing)) {
						if (item_existing.IsDirectory != is_directory) {
							// Checks the read-only bit of this directory, not of the conflicting
							// child, before offering to replace the child.
							this._CheckItemForReadonly(confirmation);
							confirmation_token	= is_directory ? _CT_FileAlreadyExistsInsteadOfDirecotry(_terminal_item_path) : _CT_DirectoryAlreadyExistsInsteadOfFile(_terminal_item_path);
							// With no confirmation object, a kind conflict counts as Abort, while
							// a plain overwrite further down counts as Yes.
							confirm_result		= confirmation?.Confirm(confirmation_token) ?? CConfirmation.EConfirmResult.Abort;
							if (confirm_result == CConfirmation.EConfirmResult.Retry) {
								this.DiscardDictChildFileDirectories();
								continue;
							}
							else if (confirm_result != CConfirmation.EConfirmResult.Yes) {
								throw new CConfirmation.CAggregateException(null, confirmation_token, confirm_result);
							}
							// After the deletion the name is free, so null is returned and the
							// caller creates a new entry.
							item_existing.Delete(confirmation, cancellation_token, null);
							item_existing 		= null;
							break;
						}
						else {
							// Only a file replacement needs this directory to be writable; an
							// existing directory is reused.
							if (!is_directory) {
								this._CheckItemForReadonly(confirmation);
							}
							// ask_to_overwrite is passed by reference, so the caller's flag
							// persists across the items of one batch.
							if (ask_to_overwrite) {
								confirmation_token	= is_directory ? _CT_DirectoryAlreadyExists(_terminal_item_path) : _CT_FileAlreadyExists(_terminal_item_path);
								confirm_result		= confirmation?.Confirm(confirmation_token) ?? CConfirmation.EConfirmResult.Yes;
								if (confirm_result == CConfirmation.EConfirmResult.Retry) {
									this.DiscardDictChildFileDirectories();
									continue;
								}
								else if (confirm_result != CConfirmation.EConfirmResult.Yes) {
									throw new CConfirmation.CAggregateException(null, confirmation_token, confirm_result);
								}
								else if (is_directory) {
									ask_to_overwrite		= false;	// termianl's behaviour: skip if directory already exists
								}
							}
						}
					}
					break;
				}
				return item_existing;
			}

			/// <summary>
			/// Sends a local file into this directory. The name is made terminal-compatible and
			/// conflicts are resolved first. A write session of _Command_FileIO then streams the
			/// file in 1024-byte blocks. Returns the cache entry for the uploaded file, updated
			/// from the file info the terminal sends when the session closes.
			/// </summary>
			public CFileDirectory	Upload(CConfirmation confirmation, CancellationToken cancellation_token, IProgress<Tuple<string, ulong, ulong>> progress, string local_file_path, string file_name, ref bool ask_to_overwrite) {
				if (!this.IsDirectory) {
					throw new InvalidOperationException("A file can not be uploaded in a file.");
				}

				string	_terminal_file_path;
				Dictionary<string, CFileDirectory>	_dict_child_file_directories_local;
				CFileDirectory	_file_existing		= this._CheckForExistingTerminalItem(confirmation, cancellation_token, false, ref file_name, out _terminal_file_path, out _dict_child_file_directories_local, ref ask_to_overwrite);

				FileInfo		_file_info			= new FileInfo(local_file_path);
				// The local last-write time and converted attributes go into the open request. The
				// first callback replaces the path with the name the terminal reports, so progress
				// and prompts show that name.
				GALMERIX_FileExplorer._Command_FileIO(confirmation, cancellation_token, _terminal_file_path, new STimeDate(_file_info.LastWriteTime), GALMERIX_FileExplorer.ConverAttribute(_file_info.Attributes), file_info => {
					_terminal_file_path					= string.Format("{0}\\{1}", this.FullPath, file_info.Name);
				}, (is_canceled, file_info) => {
					if (_file_existing != null) {
						_file_existing.FileInfo			= file_info;
					}
					else {
						_dict_child_file_directories_local[file_info.Name.ToLower()]	= _file_existing = new CFileDirectory(this, file_info);
					}
					if (is_canceled) {
						try {
							_file_existing.Delete(null, cancellation_token, null);
						}
						catch {
						}
					}
				}, null, (file_info, write_func) => {
					// The outer loop retries opening the local file. A Retry restarts the whole
					// file from offset 0 with a new reader.
					while (true) {
						try {
							using (BinaryReader reader = new BinaryReader(_file_info.Open(FileMode.Open, System.IO.FileAccess.Read))) {
								ulong	transfer_size		= (ulong) reader.BaseStream.Length;
								ulong	transfer_bytes_transferred	= 0;
								ulong	transfer_bytes_left	= (ulong) reader.BaseStream.Length;
								// Example: a 2500-byte file is sent as 1024, 1024 and 452 bytes at
								// offsets 0, 1024 and 2048, followed by an empty block at offset
								// 2500.
								while (transfer_bytes_left > 0) {
									cancellation_token.ThrowIfCancellationRequested();
									if (progress != null) {
										progress.Report(new Tuple<string, ulong, ulong>(_terminal_file_path, transfer_size, transfer_bytes_transferred));
									}
									while (true) {
										try {
											// The inner loop retries one block after a local read
											// IOException. Any answer other than Retry ends the
											// upload through CAggregateException.
											byte[]	local_data	= reader.ReadBytes((int) Math.Min(transfer_bytes_left, 1024));
											int		local_data_read_size	= local_data.Length;
											// The counters advance only after write_func returns,
											// and write_func throws unless the terminal reports
											// the whole block as written.
											write_func(transfer_bytes_transferred, local_data);
											transfer_bytes_transferred	+= (ulong) local_data_read_size;
											transfer_bytes_left			-= (ulong) local_data_read_size;
											break;
										}
										catch (IOException ex) {
											CConfirmation.SConfirmationToken	confirmation_token	= _CT_CannotReadLocalFile(_terminal_file_path, ex.Message);
											CConfirmation.EConfirmResult		confirm_result		= confirmation?.Confirm(confirmation_token) ?? CConfirmation.EConfirmResult.Abort;
											if (confirm_result == CConfirmation.EConfirmResult.Retry) {
												continue;
											}
											else {
												throw new CConfirmation.CAggregateException(ex, confirmation_token, confirm_result);
											}
										}
									}
								}
								// A zero-length write at the final offset follows the data; an
								// empty local file sends only this block, at offset 0.
								write_func(transfer_bytes_transferred, new byte[0]);
							}
							break;
						}
						catch (IOException ex) {
							CConfirmation.SConfirmationToken	confirmation_token	= _CT_CannotOpenLocalFile(_terminal_file_path, ex.Message);
							CConfirmation.EConfirmResult		confirm_result		= confirmation?.Confirm(confirmation_token) ?? CConfirmation.EConfirmResult.Abort;
							if (confirm_result == CConfirmation.EConfirmResult.Retry) {
								continue;
							}
							else {
								throw new CConfirmation.CAggregateException(ex, confirmation_token, confirm_result);
							}
						}
					}
				});

				return _file_existing;
			}
			/// <summary>
			/// Creates a terminal directory in this directory, or brings an existing one to the
			/// given time and attributes. A new or differing directory is sent with
			/// _Command_CreateDirectory and the reply is cached. One that already matches is
			/// returned without any request.
			/// </summary>
			public CFileDirectory	CreateDirectoryTerminal(CConfirmation confirmation, CancellationToken cancellation_token, IProgress<Tuple<string, ulong, ulong>> progress, string directory_name, STimeDate time_date, EAttributes attributes, ref bool ask_to_overwrite) {
				if (!this.IsDirectory) {
					throw new InvalidOperationException("A directory can not be created in a file.");
				}

				string															_terminal_item_path;
				Dictionary<string, CFileDirectory>	_dict_child_file_directories_local;
				CFileDirectory	_directory_existing	= this._CheckForExistingTerminalItem(confirmation, cancellation_token, true, ref directory_name, out _terminal_item_path, out _dict_child_file_directories_local, ref ask_to_overwrite);

				if (progress != null) {
					progress.Report(new Tuple<string, ulong, ulong>(_terminal_item_path, 0, 0));
				}
				// STimeDate compares all seven fields, so a difference of one centisecond is
				// enough to send the command.
				if (_directory_existing == null || _directory_existing.FileInfo.TimeDate != time_date || _directory_existing.Attributes != attributes) {
					CFileInfo	_file_info_directory	= GALMERIX_FileExplorer._Command_CreateDirectory(confirmation, _terminal_item_path, time_date, attributes);
					if (_directory_existing != null) {
						_directory_existing.FileInfo		= _file_info_directory;
					}
					else {
						_dict_child_file_directories_local[_file_info_directory.Name.ToLower()]		= _directory_existing = new CFileDirectory(this, _file_info_directory);
					}

					if (progress != null) {
						progress.Report(new Tuple<string, ulong, ulong>(_directory_existing.FullPath, 0, 0));
					}
				}
				return _directory_existing;
			}
			/// <summary>
			/// Copies or moves a terminal file into this directory, with the terminal doing the
			/// transfer itself; only progress flows through the host. The source must be a file and
			/// must pass the write-only check.
			/// </summary>
			public CFileDirectory	CopyMoveWithinDifferentVolume(CConfirmation confirmation, CancellationToken cancellation_token, IProgress<Tuple<string, ulong, ulong>> progress, bool is_moving, CFileDirectory source_file_directory, string destination_file_name, ref bool ask_to_overwrite) {
				if (source_file_directory == null) {
					throw new ArgumentNullException("source_file_directory");
				}
				if (!this.IsDirectory) {
					throw new InvalidOperationException("A file can not be copied or moved to a file.");
				}
				if (source_file_directory.IsDirectory) {
					throw new InvalidOperationException("A directory can not be copied or moved to a file.");
				}
				source_file_directory._CheckFileForWriteonly(confirmation);

				string	source_file_path			= source_file_directory.FullPath;

				string	_destination_terminal_file_path;
				Dictionary<string, CFileDirectory>	_dict_child_file_directories_local;
				CFileDirectory	_item_existing		= this._CheckForExistingTerminalItem(confirmation, cancellation_token, false, ref destination_file_name, out _destination_terminal_file_path, out _dict_child_file_directories_local, ref ask_to_overwrite);

				// The open callback adopts the destination name the terminal reports.
				GALMERIX_FileExplorer._Command_FileLocalCopyOrMove(confirmation, cancellation_token, source_file_path, _destination_terminal_file_path, is_moving, dst_file_info => {
					_destination_terminal_file_path					= string.Format("{0}\\{1}", this.FullPath, dst_file_info.Name);
				}, (is_canceled, is_deleted_src, is_deleted_dst, dst_file_info) => {
					if (is_deleted_src) {
						source_file_directory.ParentItem.GetDictChildFileDirectories(confirmation, cancellation_token).Remove(source_file_directory.Name.ToLower());
					}
					if (is_deleted_dst) {
						if (_item_existing != null) {
							_dict_child_file_directories_local.Remove(_item_existing.Name.ToLower());
							_item_existing			= null;
						}
					}
					else {
						if (_item_existing != null) {
							_item_existing.FileInfo		= dst_file_info;
						}
						else {
							_dict_child_file_directories_local[dst_file_info.Name.ToLower()]	= _item_existing = new CFileDirectory(this, dst_file_info);
						}
					}
				}, (transfer_size, transfer_bytes_left) => {
					cancellation_token.ThrowIfCancellationRequested();
					if (progress != null) {
						progress.Report(new Tuple<string, ulong, ulong>(_destination_terminal_file_path, transfer_size, transfer_size - transfer_bytes_left));
					}
					return true;		// copy/move the rest itself
				});

				return _item_existing;
			}
			/// <summary>
			/// Moves a file or directory into this directory on the same volume with a single
			/// rename. An existing target file is deleted first. When a same-named directory
			/// already exists, nothing is moved: need_per_file_move becomes true and the existing
			/// directory is returned, so the caller must move the contents one by one. Otherwise
			/// both parents' caches are updated.
			/// </summary>
			public CFileDirectory	MoveWithinSameVolume(CConfirmation confirmation, CancellationToken cancellation_token, IProgress<Tuple<string, ulong, ulong>> progress, CFileDirectory source_file_directory, out bool need_per_file_move, ref bool ask_to_overwrite) {
				if (source_file_directory == null) {
					throw new ArgumentNullException("source_file_directory");
				}
				if (!this.IsDirectory) {
					throw new InvalidOperationException("A file or directory can not be moved to a file.");
				}
				// Volumes are compared by the number in their volume info.
				if (this.Volume.VolumeInfo.Volume != source_file_directory.Volume.VolumeInfo.Volume) {
					throw new InvalidOperationException("A file or directory can not be moved to a different volume directory.");
				}
				source_file_directory._CheckFileForWriteonly(confirmation);

				string	item_name						= source_file_directory.Name;

				string		_terminal_item_path;
				Dictionary<string, CFileDirectory>	_dict_child_file_directories_local;
				CFileDirectory	_item_existing		= this._CheckForExistingTerminalItem(confirmation, cancellation_token, source_file_directory.IsDirectory, ref item_name, out _terminal_item_path, out _dict_child_file_directories_local, ref ask_to_overwrite);

				if (progress != null) {
					progress.Report(new Tuple<string, ulong, ulong>(_terminal_item_path, 0, 0));
				}
				if (_item_existing != null && !source_file_directory.IsDirectory) {
					_item_existing.Delete(confirmation, cancellation_token, null);
					_item_existing			= null;
				}

				if (_item_existing != null) {
					need_per_file_move			= true;
				}
				else {
					need_per_file_move			= false;
					_item_existing				= new CFileDirectory(this, GALMERIX_FileExplorer._Command_RenameOrMove(confirmation, source_file_directory.FullPath, _terminal_item_path));
					// Keyed by the compatible name that _CheckForExistingTerminalItem wrote back
					// into item_name.
					_dict_child_file_directories_local[item_name.ToLower()]		= _item_existing;
					source_file_directory.ParentItem.GetDictChildFileDirectories(confirmation, cancellation_token).Remove(source_file_directory.Name.ToLower());
					if (progress != null) {
						progress.Report(new Tuple<string, ulong, ulong>(_item_existing.FullPath, 0, 0));
					}
				}

				return _item_existing;
			}
			/// <summary>
			/// Returns the cached children, fetching them first when none are cached; the lock
			/// makes concurrent first calls fetch only once.
			/// </summary>
			public Dictionary<string, CFileDirectory>	GetDictChildFileDirectories(CConfirmation confirmation, CancellationToken cancellation_token) {
				lock (this._mutex_child_filedirectories) {
					if (this._dict_child_filedirectories == null) {
						this.UpdateDictChildFileDirectories(confirmation, cancellation_token);
					}
					return this._dict_child_filedirectories;
				}
			}
			/// <summary>
			/// Depth-first list of every file under this item, recursing into directories through
			/// their own cached listings. The lock stays held for as long as the enumeration runs,
			/// and each directory fetches its listing on its first visit.
			/// </summary>
			public IEnumerable<CFileDirectory>			GetAllChildFiles(CConfirmation confirmation, CancellationToken cancellation_token) {
				lock (this._mutex_all_child_files) {
					foreach (var dict_pair_child in this.GetDictChildFileDirectories(confirmation, cancellation_token)) {
						cancellation_token.ThrowIfCancellationRequested();
					
						CFileDirectory	file_directory_child	= dict_pair_child.Value;
						if (!file_directory_child.IsDirectory) {
							yield return file_directory_child;
						}
						else {
							foreach (CFileDirectory file_directory_child_child in file_directory_child.GetAllChildFiles(confirmation, cancellation_token)) {
								yield return file_directory_child_child;
							}
						}
					}
				}
			}
			/// <summary>
			/// Fetches a fresh listing and replaces the cache, taking the lock re-entrantly when
			/// called from GetDictChildFileDirectories. A file gets an empty dictionary without any
			/// request. ToDictionary throws if two names differ only in case.
			/// </summary>
			public Dictionary<string, CFileDirectory>	UpdateDictChildFileDirectories(CConfirmation confirmation, CancellationToken cancellation_token) {
				lock (this._mutex_child_filedirectories) {
					return this._dict_child_filedirectories
							= this.IsDirectory
								?
								GALMERIX_FileExplorer._Command_GetDirectoryContent(confirmation, cancellation_token, this.FullPath).ToDictionary(file_info => file_info.Name.ToLower(), file_info => new CFileDirectory(this, file_info))
								:
								new Dictionary<string, CFileDirectory>();
				}
			}
			/// <summary>
			/// Forces the next access to refetch the listing from the terminal.
			/// </summary>
			public void DiscardDictChildFileDirectories() {
				lock (this._mutex_child_filedirectories) {
					this._dict_child_filedirectories	= null;
				}
			}
		}
		/// <summary>
		/// A volume is the root directory of its tree. Its path is the number with a colon, such as
		/// "1:", and children extend it with backslashes.
		/// </summary>
		public class CVolume: CItem {
			public CVolumeInfo	VolumeInfo {
				get;
				private set;
			}

			public override string		Name => ToName(this.VolumeInfo.Volume);
			public override string		FullPath => string.Format("{0}:", this.VolumeInfo.Volume.ToString());
			public override EAttributes	Attributes => EAttributes.None;
			public override bool		IsDirectory => true;
			public override CVolume		Volume => this;

			internal CVolume(CVolumeInfo volume_info) {
				this.VolumeInfo	= volume_info;
			}

			/// <summary>
			/// Replaces the volume record with fresh space figures; the cached child listing is
			/// kept.
			/// </summary>
			public void		UpdateVolumeInfo(CConfirmation confirmation) {
				this.VolumeInfo	= GALMERIX_FileExplorer._Command_GetVolumeInfo(confirmation, this.VolumeInfo.Volume);
			}

			/// <summary>
			/// Volumes 0 and 1 have fixed display names; any other number is shown as its digits,
			/// so 7 gives "7".
			/// </summary>
			public static string	ToName(byte volume) {
				switch (volume) {
					case 0:
						return "DataFlash";
					case 1:
						return "uSD";
					default:
						return volume.ToString();
				}
			}
			/// <summary>
			/// Turns a path that starts with a display name into the numeric form, ignoring case:
			/// ToName(1) + "\LOGS" becomes "1:\LOGS". Only volumes 0 and 1 are tried; anything else
			/// gives null.
			/// </summary>
			internal static string	_ConvertNameVolumeToNumber(string namevolume_full_path) {
				for (byte volume = 0; volume < 2; ++volume) {
					string	volume_name		= ToName(volume);
					if (namevolume_full_path.StartsWith(volume_name, StringComparison.OrdinalIgnoreCase)) {
						return string.Format("{0}:{1}", volume, namevolume_full_path.Substring(volume_name.Length));
					}
				}
				return null;
			}
			/// <summary>
			/// The reverse conversion: volume.ToString("0:") yields "0:" or "1:", and "1:\LOGS"
			/// becomes ToName(1) + "\LOGS". A path on another volume gives null.
			/// </summary>
			internal static string	_ConvertNumberVolumeToName(string numbervolume_full_path) {
				for (byte volume = 0; volume < 2; ++volume) {
					string	volume_number	= volume.ToString("0:");
					if (numbervolume_full_path.StartsWith(volume_number, StringComparison.OrdinalIgnoreCase)) {
						return string.Format("{0}{1}", ToName(volume), numbervolume_full_path.Substring(volume_number.Length));
					}
				}
				return null;
			}
		}
		/// <summary>
		/// A file or directory below a volume. Its path is rebuilt from its parent on every access,
		/// so "1:" with child "LOGS" and grandchild "A.TXT" gives "1:\LOGS\A.TXT", and a renamed
		/// parent shows up in every descendant's path.
		/// </summary>
		public class CFileDirectory: CItem {
			public CFileInfo	FileInfo {
				get;
				internal set;
			}
			public CItem		ParentItem {
				get;
				private set;
			}

			public override string		Name => this.FileInfo.Name;
			public override string		FullPath => string.Format("{0}\\{1}", this.ParentFullPath, this.Name);
			public override EAttributes	Attributes => this.FileInfo.Attributes;
			/// <summary>
			/// The directory flag comes from the terminal's attribute byte, so replacing FileInfo
			/// can change the kind.
			/// </summary>
			public override bool		IsDirectory => (this.Attributes & EAttributes.AM_DIR) == EAttributes.AM_DIR;
			public override CVolume		Volume => this.ParentItem.Volume;
			public string				ParentFullPath => this.ParentItem.FullPath;

			internal CFileDirectory(CItem item, CFileInfo file_info) {
				this.ParentItem				= item;
				this.FileInfo				= file_info;
			}

			/// <summary>
			/// Prepares a local path to receive an item. The first loop looks for an item of the
			/// opposite kind and, after a Yes, deletes it, retrying the delete on request and then
			/// checking again. The second loop looks for the requested kind and asks about
			/// overwriting, skipping directories once ask_to_overwrite_folder is false. Returns a
			/// FileInfo or DirectoryInfo of the requested kind, which may or may not exist.
			/// </summary>
			internal static FileSystemInfo	_CheckForExistingLocalItem(CConfirmation confirmation, CancellationToken cancellation_token, bool is_directory, string item_path, ref bool ask_to_overwrite_folder) {
				FileSystemInfo	_item;
				while (true) {
					// Builds the info object for the opposite kind, since this loop looks for a
					// conflicting item.
					_item					= (is_directory) ? (new FileInfo(item_path) as FileSystemInfo) : (new DirectoryInfo(item_path) as FileSystemInfo);
					if (!_item.Exists) {
						break;
					}
					CConfirmation.SConfirmationToken	confirmation_token;
					CConfirmation.EConfirmResult		confirm_result;

					confirmation_token		= (is_directory) ? GALMERIX_FileExplorer.CItem._CT_FileAlreadyExistsInsteadOfDirecotry(item_path) : GALMERIX_FileExplorer.CItem._CT_DirectoryAlreadyExistsInsteadOfFile(item_path);
					confirm_result			= confirmation?.Confirm(confirmation_token) ?? CConfirmation.EConfirmResult.Abort;
					if (confirm_result == CConfirmation.EConfirmResult.Retry) {
						continue;
					}
					else if (confirm_result != CConfirmation.EConfirmResult.Yes) {
						throw new CConfirmation.CAggregateException(null, confirmation_token, confirm_result);
					}
					else {
						while (true) {
							try {
								// DirectoryInfo.Delete without arguments throws IOException on a
								// non-empty directory, which leads to the cannot-delete prompt;
								// Retry tries the delete again.
								_item.Delete();
							}
							catch (IOException ex)
							{
								confirmation_token	= GALMERIX_FileExplorer.CItem._CT_CannotDeleteLocalFile(item_path, ex.Message);
								confirm_result		= confirmation?.Confirm(confirmation_token) ?? CConfirmation.EConfirmResult.Abort;
								if (confirm_result == CConfirmation.EConfirmResult.Retry) {
									continue;
								}
								else {
									throw new CConfirmation.CAggregateException(null, confirmation_token, confirm_result);
								}
							}
							break;
						}
					}
				}

				while (true) {
					_item = (is_directory) ? (new DirectoryInfo(item_path) as FileSystemInfo) : (new FileInfo(item_path) as FileSystemInfo);
					if (!_item.Exists) {
						break;
					}
					// Once the user has agreed to reuse existing directories, later ones pass
					// without a question.
					if (is_directory && !ask_to_overwrite_folder) {
						break;
					}
					CConfirmation.SConfirmationToken	confirmation_token	= is_directory ? GALMERIX_FileExplorer.CItem._CT_DirectoryAlreadyExists(item_path) : GALMERIX_FileExplorer.CItem._CT_FileAlreadyExists(item_path);
					// No confirmation object means overwrite without asking.
					CConfirmation.EConfirmResult		confirm_result		= confirmation?.Confirm(confirmation_token) ?? CConfirmation.EConfirmResult.Yes;
					if (confirm_result == CConfirmation.EConfirmResult.Retry) {
						continue;
					}
					else if (confirm_result != CConfirmation.EConfirmResult.Yes) {
						throw new CConfirmation.CAggregateException(null, confirmation_token, confirm_result);
					}
					else if (is_directory) {
						ask_to_overwrite_folder						= false;	// termianl's behaviour: skip if directory already exists
					}
					break;
				}

				return _item;
			}

			/// <summary>
			/// Renames on the terminal after the read-only check. The new name is made compatible,
			/// the terminal's reply becomes the new FileInfo, and the parent cache is re-keyed from
			/// the old lowercased name to the new one.
			/// </summary>
			public void		Rename(CConfirmation confirmation, CancellationToken cancellation_token, IProgress<Tuple<string, ulong, ulong>> progress, string new_name) {
				this._CheckItemForReadonly(confirmation);
				// Captured before the rename, because Name reads from FileInfo, which is replaced
				// below.
				string							old_name	= this.Name.ToLower();
				string							full_path_old	= this.FullPath;
				// Example: "new log.txt" becomes "newlog.txt" after the spaces are removed.
				string							full_path_new	= string.Format("{0}\\{1}", this.ParentFullPath, GALMERIX_FileExplorer.CItem._GetCompatableName(new_name));
				if (progress != null) {
					progress.Report(new Tuple<string, ulong, ulong>(full_path_old, 0, 0));
				}
								this.FileInfo				= GALMERIX_FileExplorer._Command_RenameOrMove(confirmation, full_path_old, full_path_new);
				if (progress != null) {
					progress.Report(new Tuple<string, ulong, ulong>(full_path_new, 0, 0));
				}

				Dictionary<string, CFileDirectory>	dict_child_filedirectories	= this.ParentItem.GetDictChildFileDirectories(confirmation, cancellation_token);
										dict_child_filedirectories.Remove(old_name);
										dict_child_filedirectories[this.Name.ToLower()]
																	= this;
			}
			/// <summary>
			/// Deletes on the terminal, then removes this entry from the parent cache; the object
			/// itself keeps its old FileInfo.
			/// </summary>
			public void		Delete(CConfirmation confirmation, CancellationToken cancellation_token, IProgress<Tuple<string, ulong, ulong>> progress) {
				this._CheckItemForReadonly(confirmation);

				string							full_path	= this.FullPath;
				if (progress != null) {
					progress.Report(new Tuple<string, ulong, ulong>(full_path, 0, 0));
				}
								GALMERIX_FileExplorer._Command_Delete(confirmation, full_path);

				Dictionary<string, CFileDirectory>	dict_child_filedirectories	= this.ParentItem.GetDictChildFileDirectories(confirmation, cancellation_token);
										dict_child_filedirectories.Remove(this.Name.ToLower());
			}
			/// <summary>
			/// Sends the new time and attributes and stores the terminal's reply as FileInfo. The
			/// read-only check uses the attributes from before the change.
			/// </summary>
			public void		ChangeTimedateAttrs(CConfirmation confirmation, CancellationToken cancellation_token, IProgress<Tuple<string, ulong, ulong>> progress, STimeDate timedate_new, EAttributes attributes_new) {
				this._CheckItemForReadonly(confirmation);

				string	full_path	= this.FullPath;
				if (progress != null) {
					progress.Report(new Tuple<string, ulong, ulong>(full_path, 0, 0));
				}
								this.FileInfo				= GALMERIX_FileExplorer._Command_ChangeTimedateAttrs(confirmation, cancellation_token, full_path, timedate_new, attributes_new);
			}
			/// <summary>
			/// Copies this terminal file to local_file_path. The local target is prepared with
			/// _CheckForExistingLocalItem, which asks about overwriting. A read session of
			/// _Command_FileIO then pulls up to 1024 bytes per request into a file opened with
			/// FileMode.Create. On a normal close the local file gets the terminal's time stamp and
			/// attributes; on an aborted one it is deleted.
			/// </summary>
			public void		Download(CConfirmation confirmation, CancellationToken cancellation_token, IProgress<Tuple<string, ulong, ulong>> progress, string local_file_path) {
				if (this.IsDirectory) {
					throw new InvalidOperationException("Directory can not be downloaded.");
				}
				this._CheckFileForWriteonly(confirmation);

				string							_terminal_file_path					= this.FullPath;
				bool							ask_to_overwrite					= true;
				FileInfo						_file_info							= (FileInfo) _CheckForExistingLocalItem(confirmation, cancellation_token, false, local_file_path, ref ask_to_overwrite);
				// Absent and AM_ABSENT only fill the parameters; _Command_FileIO leaves both out
				// of a read request.
				GALMERIX_FileExplorer._Command_FileIO(confirmation, cancellation_token, _terminal_file_path, GALMERIX_FileExplorer.STimeDate.Absent, GALMERIX_FileExplorer.EAttributes.AM_ABSENT, null, (is_canceled, file_info) => {
					if (is_canceled) {
						try {
							_file_info.Delete();
						}
						catch {
						}
					}
					else {
						_file_info.LastWriteTime		= file_info.TimeStamp;
						_file_info.Attributes			= GALMERIX_FileExplorer.ConverAttribute(file_info.Attributes);
					}
				}, (file_info, read_func) => {
					while (true) {
						try {
							using (BinaryWriter writer = new BinaryWriter(_file_info.Open(FileMode.Create, System.IO.FileAccess.Write))) {
								ulong	transfer_bytes_transferred	= 0;
								// The size comes from the file info returned when the session
								// opened.
								ulong	transfer_bytes_left	= file_info.Size;
								while (transfer_bytes_left > 0) {
									cancellation_token.ThrowIfCancellationRequested();
									if (progress != null) {
										progress.Report(new Tuple<string, ulong, ulong>(_terminal_file_path, file_info.Size, transfer_bytes_transferred));
									}
									// read_func throws unless the terminal returns exactly the
									// requested length after the session id, so 2500 bytes are
									// read as 1024, 1024 and 452.
									byte[]	terminal_data		= read_func(transfer_bytes_transferred, (ushort) Math.Min(transfer_bytes_left, 1024));
									int		terminal_data_length	= terminal_data.Length;
									transfer_bytes_transferred	+= (ulong) terminal_data_length;
									transfer_bytes_left			-= (ulong) terminal_data_length;

									// A local write failure of any exception type prompts. Retry
									// rewrites the same block; other answers end the download.
									while (true) {
										try {
											writer.Write(terminal_data);
											break;
										}
										catch (Exception ex) {
											CConfirmation.SConfirmationToken	confirmation_token	= _CT_CannotWriteLocalFile(_terminal_file_path, ex.Message);
											CConfirmation.EConfirmResult		confirm_result		= confirmation?.Confirm(confirmation_token) ?? CConfirmation.EConfirmResult.Abort;
											if (confirm_result == CConfirmation.EConfirmResult.Retry) {
												continue;
											}
											else {
												throw new CConfirmation.CAggregateException(ex, confirmation_token, confirm_result);
											}
										}
									}
								}
							}
							break;
						}
						catch (IOException ex) {
							CConfirmation.SConfirmationToken	confirmation_token	= _CT_CannotOpenLocalFile(_terminal_file_path, ex.Message);
							CConfirmation.EConfirmResult		confirm_result		= confirmation?.Confirm(confirmation_token) ?? CConfirmation.EConfirmResult.Abort;
							if (confirm_result == CConfirmation.EConfirmResult.Retry) {
								continue;
							}
							else {
								throw new CConfirmation.CAggregateException(ex, confirmation_token, confirm_result);
							}
						}
					}
				}, null);
			}
			/// <summary>
			/// Creates or reuses a local directory after the same conflict checks used for
			/// downloads, then sets its attributes and, when given, its last-write time. An
			/// existing directory is kept and only gets the new time and attributes.
			/// </summary>
			public static DirectoryInfo		CreateDirectoryLocal(CConfirmation confirmation, CancellationToken cancellation_token, IProgress<Tuple<string, ulong, ulong>> progress, string local_full_path, FileAttributes attributes, DateTime? timestamp, ref bool ask_to_overwrite_folder)
			{
				DirectoryInfo	_item				= (DirectoryInfo) _CheckForExistingLocalItem(confirmation, cancellation_token, true, local_full_path, ref ask_to_overwrite_folder);
				if (progress != null) {
					progress.Report(new Tuple<string, ulong, ulong>(local_full_path, 0, 0));
				}

				if (!_item.Exists) {
					_item.Create();
				}
				if (timestamp != null) {
					_item.LastWriteTime				= timestamp.Value;
				}
				_item.Attributes					= attributes;
				return _item;
			}
			/// <summary>
			/// Before a delete, asks about a read-only item, hidden children and a non-empty
			/// directory, in that order. Each question throws CAggregateException unless answered
			/// Yes, and for a read-only item only Abort is offered. With no confirmation object,
			/// every question counts as Yes and the method returns.
			/// </summary>
			public void		ConfirmDeletion(CConfirmation confirmation, CancellationToken cancellation_token) {
				Action<bool, CConfirmation.EError, string>		show_alert			= new Action<bool, CConfirmation.EError, string>((is_critical, error, error_message) => {
					CConfirmation.SConfirmationToken	confirmation_token;
					CConfirmation.EConfirmResult		confirm_result;
					while (true) {
						confirmation_token	= new CConfirmation.SConfirmationToken(is_critical ? CConfirmation.EIcon.Error : CConfirmation.EIcon.Warning, error, is_critical ? CConfirmation.EConfirmResult.Abort : (CConfirmation.EConfirmResult.Yes | CConfirmation.EConfirmResult.Retry | CConfirmation.EConfirmResult.Abort), error_message);
						// Retry drops this directory's cached listing and asks the same question
						// again; the conditions are not rechecked inside this loop.
						confirm_result		= confirmation?.Confirm(confirmation_token) ?? CConfirmation.EConfirmResult.Yes;
						if (confirm_result == CConfirmation.EConfirmResult.Retry) {
							this.DiscardDictChildFileDirectories();
							continue;
						}
						break;
					}
					if (confirm_result != CConfirmation.EConfirmResult.Yes) {
						throw new CConfirmation.CAggregateException(null, confirmation_token, confirm_result);
					}
				});

				if ((this.Attributes & EAttributes.AM_RDO) == EAttributes.AM_RDO) {
					show_alert(true, CConfirmation.EError.ReadonlyItemDeletion, string.Format(GALMERIX_Localization.GetCurrentLocalization(this.IsDirectory ? "Directory \"`\" is read only." : "File \"`\" is read only."), this.FullPath) + " " + GALMERIX_Localization.GetCurrentLocalization("You can't delete it."));
				}
				if (this.IsDirectory) {
					Dictionary<string, CFileDirectory>	dict_child_file_directories	= this.GetDictChildFileDirectories(confirmation, cancellation_token);
					// A directory with hidden children also gets the non-empty question after this
					// one.
					if (dict_child_file_directories.Values.Any(file_directory => (file_directory.Attributes & EAttributes.AM_HID) == EAttributes.AM_HID)) {
						show_alert(false, GALMERIX_FileExplorer.CConfirmation.EError.HidenChildDirectoryDeletion, string.Format(GALMERIX_Localization.GetCurrentLocalization("Directory \"`\" contains hidden items."), this.FullPath) + " " + GALMERIX_Localization.GetCurrentLocalization("Are you sure you want to delete it anyway?"));
					}
					if (dict_child_file_directories.Count > 0) {
						show_alert(false, GALMERIX_FileExplorer.CConfirmation.EError.NotEmptyDirectoryDeletion, string.Format(GALMERIX_Localization.GetCurrentLocalization("Directory \"`\" is not empty."), this.FullPath) + " " + GALMERIX_Localization.GetCurrentLocalization("Are you sure you want to delete it anyway?"));
					}
				}
			}
		}

		/// <summary>
		/// Base for lookup failures. Item is the volume or directory where the search stopped, or
		/// null.
		/// </summary>
		public class CException: Exception {
			public CItem	Item {
				get;
				private set;
			}

			public CException(CItem item, string message, Exception inner_exception): base(message, inner_exception) {
				this.Item						= item;
			}
		}
		public class CVolumeNotFoundException: CException {
			public CVolumeNotFoundException(byte volume, Exception inner_exception): base(null, string.Format(GALMERIX_Localization.GetCurrentLocalization("Volume \"`:\" not found."), volume), inner_exception) {
			}
		}
		public class CFileDirectoryNotFoundException: CException {
			public CFileDirectoryNotFoundException(CItem item_parent, string name, Exception inner_exception): base(item_parent, string.Format(GALMERIX_Localization.GetCurrentLocalization("File or Directory \"`\\`\" not found."), item_parent?.FullPath, name), inner_exception) {
			}
		}

		/// <summary>
		/// Sends one packet and returns the response. A missing connection offers Yes to connect
		/// and then re-sends; a timeout offers Retry or Abort; any other communication error is
		/// rethrown unchanged. Retry re-sends the same package object.
		/// </summary>
		private static CPackage	_RequestPackage(CConfirmation confirmation, EID id, ECommand command, params byte[][] datas) {
			CPackage	package_request	= new CPackage(id, EDirection.OUT, command, datas);
			while (true) {
				try {
					// The callback passed to the channel reads a one-byte payload as an
					// EFileResult and a payload of any other length as OK.
					return ChannelTerminal.Request (
												package_request,
												TaskName,
												data =>
													(data.Length == 1) ? ((EFileResult) data[0]) : EFileResult.OK
											);
				}
				catch (CCommunicationException ex) {
					CConfirmation.EConfirmResult	confirm_results	= CConfirmation.EConfirmResult.Retry | CConfirmation.EConfirmResult.Abort;
					string							error_message	= ex.Message;

					CConfirmation.EError	confirm_error;
					if (ex is CConnectionNotEstablishedException) {
						confirm_error		= CConfirmation.EError.ConnectionNotEstablished;
						confirm_results		|= CConfirmation.EConfirmResult.Yes;
						error_message		= string.Format("{0}\n{1}", error_message, GALMERIX_Localization.GetCurrentLocalization("Do you wish to connect?"));
					}
					else if (ex is CResponseTimeoutException) {
						confirm_error		= CConfirmation.EError.ResponseTimeout;
					}
					else {
						// Rethrown exceptions reach _RequestPackageDefault, which prompts for them
						// itself.
						throw;
					}

					CConfirmation.SConfirmationToken	confirmation_token		= new CConfirmation.SConfirmationToken(CConfirmation.EIcon.Error, confirm_error, confirm_results, error_message);
					CConfirmation.EConfirmResult		confirm_result			= confirmation?.Confirm(confirmation_token) ?? CConfirmation.EConfirmResult.Abort;
					// Yes on a missing connection reconnects from the stored settings and loops to
					// send again. Yes for a timeout is not special-cased and ends in
					// CAggregateException, like Abort.
					if (confirm_error == CConfirmation.EError.ConnectionNotEstablished && confirm_result == CConfirmation.EConfirmResult.Yes) {
						GALMERIX_Stream.ConnectFromSettings();
					}
					else if (confirm_result != CConfirmation.EConfirmResult.Retry) {
						throw new CConfirmation.CAggregateException(ex, confirmation_token, confirm_result);
					}
				}
			}
		}
		/// <summary>
		/// Wraps _RequestPackage for commands. The communication errors it rethrows go to
		/// _PrecessExceptionDefault, and the request is sent again when the answer was Retry;
		/// otherwise the CAggregateException is rethrown. fullpath only enriches the message and
		/// may be null.
		/// </summary>
		private static CPackage	_RequestPackageDefault(CConfirmation confirmation, string fullpath, EID id, ECommand command, params byte[][] datas) {
			while (true) {
				try {
					return _RequestPackage(confirmation, id, command, datas);
				}
				catch (CCommunicationException ex) {
					try {
						// Always throws; only a Retry answer keeps the loop going.
						_PrecessExceptionDefault(confirmation, fullpath, ex);
					}
					catch (CConfirmation.CAggregateException aggregate_ex) {
						if (aggregate_ex.ConfirmResult != CConfirmation.EConfirmResult.Retry) {
							throw;
						}
					}
				}
			}
		}
		/// <summary>
		/// Builds the prompt for a failed command. A negative reply carrying a terminal file result
		/// becomes FR_GENERIC, with the readable text from GetUserFriendlyFileResultDescription
		/// prefixed by the path; anything else becomes Unknown with the exception text. It never
		/// returns normally.
		/// </summary>
		private static void		_PrecessExceptionDefault(CConfirmation confirmation, string fullpath, CCommunicationException ex) {
			CConfirmation.EError	confirm_error;
			CConfirmation.EConfirmResult	confirm_results	= CConfirmation.EConfirmResult.Retry | CConfirmation.EConfirmResult.Abort;
			string							error_message	= ex.Message;
			if (ex is CResponseNacHighException) {
				confirm_error		= CConfirmation.EError.FR_GENERIC;
				EFileResult	nac_high			= (EFileResult) ((CResponseNacHighException) ex).NacHigh;
				error_message		= GetUserFriendlyFileResultDescription(nac_high);
				if (fullpath != null) {
					error_message		= string.Format("{0}\n{1}", fullpath, error_message);
				}
			}
			else {
				confirm_error		= CConfirmation.EError.Unknown;
			}

			CConfirmation.SConfirmationToken	confirmation_token		= new CConfirmation.SConfirmationToken(CConfirmation.EIcon.Error, confirm_error, confirm_results, error_message);
			CConfirmation.EConfirmResult		confirm_result			= confirmation?.Confirm(confirmation_token) ?? CConfirmation.EConfirmResult.Abort;
			throw new CConfirmation.CAggregateException(ex, confirmation_token, confirm_result);
		}

		/// <summary>
		/// Sends RESET for one command and requires an empty ACKEND. The session commands call it
		/// before opening and again in their final cleanup.
		/// </summary>
		private static void		_Command_Reset(CConfirmation confirmation, string full_path, ECommand command) {
			CPackage	package_response	= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, full_path, EID.RESET, command);
			byte[]		data_response		= package_response.Data;
			/* response: _nop */
			if (package_response.ID != EID.ACKEND) {
				throw new CInvalidIDOfResponseException(GALMERIX_FileExplorer.TaskName, package_response);
			}
			if (data_response.Length != 0) {
				throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, package_response);
			}
		}
		/// <summary>
		/// Lazy: the request is sent when enumeration starts. The payload is a count byte followed
		/// by that many 17-byte volume records, so two volumes make 1 + 34 = 35 bytes. The total
		/// length is checked only after the last record has been yielded.
		/// </summary>
		private static IEnumerable<CVolumeInfo>	_Command_GetVolumes(CConfirmation confirmation) {
			CPackage	_package_response	= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, null, EID.REQ, ECommand.UCFE_GET_VOLUMES);
			byte[]		_data_response		= _package_response.Data;
			/* response: volumes */
			if (_package_response.ID != EID.ACKEND) {
				throw new CInvalidIDOfResponseException(GALMERIX_FileExplorer.TaskName, _package_response);
			}
			if (_data_response.Length == 0) {
				throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
			}
			byte		_volumes			= _data_response[0];
			int			_offset				= 1; 
			while (_volumes > 0) {
				CVolumeInfo		_volume_info		= new CVolumeInfo(_package_response, ref _offset);

				yield return _volume_info;

				--_volumes;
			}
			if (_data_response.Length != _offset) {
				throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
			}
		}
		/// <summary>
		/// The payload must be exactly one 17-byte volume record.
		/// </summary>
		private static CVolumeInfo				_Command_GetVolumeInfo(CConfirmation confirmation, byte volume) {
			CPackage	package_response	= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, null, EID.REQ, ECommand.UCFE_GET_VOLUME_INFO, new byte[1]{volume});
			byte[]		data_response		= package_response.Data;
			/* response: volume_info */
			if (package_response.ID != EID.ACKEND) {
				throw new CInvalidIDOfResponseException(GALMERIX_FileExplorer.TaskName, package_response);
			}
			int			offset				= 0;
			CVolumeInfo	volume_info			= new CVolumeInfo(package_response, ref offset);
			if (data_response.Length != offset) {
				throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, package_response);
			}
			return volume_info;
		}
		/// <summary>
		/// Lists a directory over several packets. After a reset, REQ carries a random session id
		/// and the path. An immediate empty ACKEND means there are no entries; otherwise ACKCONT
		/// echoes the id. NEXT requests then each return the id, a count byte and that many file
		/// records, until one arrives as ACKEND. The lock and the session stay held while the
		/// caller enumerates.
		/// </summary>
		private static IEnumerable<CFileInfo>	_Command_GetDirectoryContent(CConfirmation confirmation, CancellationToken cancellation_token, string full_path) {
			if (full_path == null) {
				throw new ArgumentNullException("full_path");
			}
			lock (_mutex_cmd_getdirectorycontent) {
				GALMERIX_FileExplorer._Command_Reset(confirmation, full_path, ECommand.UCFE_GET_DIRECTORY_CONTENT);

				byte[]		path_encoded_requested	= Encoding.GetBytes(full_path);
				// Random 32-bit session id; every later response must echo it.
				uint		session_id_requested	= (uint) (new Random()).Next(int.MinValue, int.MaxValue);
				CPackage	_package_response		= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, full_path, EID.REQ, ECommand.UCFE_GET_DIRECTORY_CONTENT, BitConverter.GetBytes(session_id_requested), BitConverter.GetBytes((ushort) path_encoded_requested.Length), path_encoded_requested);
				byte[]		_data_response			= _package_response.Data;
				/* response: session_id_validator */
				if (_package_response.ID == EID.ACKEND) {
					/* response: _nop */
					if (_data_response.Length != 0) {
						throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
					}
					yield break;
				}
				if (_package_response.ID != EID.ACKCONT) {
					throw new CInvalidIDOfResponseException(GALMERIX_FileExplorer.TaskName, _package_response);
				}
				// ACKCONT must carry only the echoed session id.
				if (_data_response.Length != 4) {
					throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
				}
				uint		_session_id_validator	= BitConverter.ToUInt32(_data_response, 0);
				if (session_id_requested != _session_id_validator) {
					throw new CResponseInvalidSessionIDException(GALMERIX_FileExplorer.TaskName, _package_response);
				}

				// Stays true unless every batch was read. Disposing the enumerator early, or any
				// exception, leaves it true, so the finally block sends CAN.
				bool		aborted					= true;
				try {
					do {
						cancellation_token.ThrowIfCancellationRequested();
						/* response: files_amount */
						_package_response						= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, full_path, EID.NEXT, ECommand.UCFE_GET_DIRECTORY_CONTENT, BitConverter.GetBytes(session_id_requested));
						_data_response							= _package_response.Data;
						// Intermediate batches arrive as ACKCONT and the last as ACKEND, which
						// ends the do-while.
						if (_package_response.ID != EID.ACKEND && _package_response.ID != EID.ACKCONT) {
							throw new CInvalidIDOfResponseException(GALMERIX_FileExplorer.TaskName, _package_response);
						}
						if (_data_response.Length < 5) {
							throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
						}
						_session_id_validator					= BitConverter.ToUInt32(_data_response, 0);
						if (session_id_requested != _session_id_validator) {
							throw new CResponseInvalidSessionIDException(GALMERIX_FileExplorer.TaskName, _package_response);
						}
						// Example: a batch holding two names of 5 and 8 bytes is 4 + 1 + 24 + 27 =
						// 56 bytes long.
						byte		_files_amount				= _data_response[4];
						int			_offset						= 5;

						/* response: files */
						while (_files_amount > 0) {
							CFileInfo		_file_info		= new CFileInfo(_package_response, ref _offset);

							yield return _file_info;

							--_files_amount;
						}

						/* chek all received */
						if (_data_response.Length != _offset) {
							throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
						}
					} while (_package_response.ID != EID.ACKEND);
					aborted									= false;
				}
				finally {
					// Errors while cancelling are swallowed, but the trailing reset always runs.
					try {
						if (aborted) {
							/* response: _nop */
							_package_response					= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, full_path, EID.CAN, ECommand.UCFE_GET_DIRECTORY_CONTENT, BitConverter.GetBytes(session_id_requested));
							_data_response						= _package_response.Data;
							if (_data_response.Length != 4) {
								throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
							}
							_session_id_validator				= BitConverter.ToUInt32(_data_response, 0);
							if (session_id_requested != _session_id_validator) {
								throw new CResponseInvalidSessionIDException(GALMERIX_FileExplorer.TaskName, _package_response);
							}
						}
					}
					catch {	// hide other exceptions
					}
					finally {
						GALMERIX_FileExplorer._Command_Reset(confirmation, full_path, ECommand.UCFE_GET_DIRECTORY_CONTENT);
					}
				}
			}
		}
		/// <summary>
		/// Runs one read or write session on a terminal file; exactly one of act_reading and
		/// act_writing must be given. The order is: reset, REQ, a reply with the file info, the
		/// open callback, the transfer callback, then CAN in every case. CAN returns the final file
		/// info, which goes to the close callback with the aborted flag, and a final reset follows.
		/// </summary>
		private static void					_Command_FileIO(CConfirmation confirmation, CancellationToken cancellation_token, string full_path, STimeDate timedate, EAttributes attributes, Action<CFileInfo> act_file_info_appender_on_open, Action<bool, CFileInfo> act_file_info_appender_on_close, Action<CFileInfo, Func<ulong, ushort, byte[]>> act_reading, Action<CFileInfo, Action<ulong, byte[]>> act_writing) {
			if (full_path == null) {
				throw new ArgumentNullException("full_path");
			}
			if ((act_reading == null) == (act_writing == null)) {
				throw new ArgumentException("Only one of the 'act_reading' or 'act_writing' parameter must be set", "act_reading/act_writing");
			}
			lock (GALMERIX_FileExplorer._mutex_cmd_file_io) {
				GALMERIX_FileExplorer._Command_Reset(confirmation, full_path, ECommand.UCFE_FILE_IO);

				byte[]		path_encoded_requested			= Encoding.GetBytes(full_path);
				uint		session_id_requested				= (uint) (new Random()).Next(int.MinValue, int.MaxValue);
				// The write flag is one byte from BitConverter.GetBytes(bool). Time (8 bytes) and
				// attributes (1 byte) are present only for writes, so a read request is 4 + 1 + 2
				// + path-length bytes.
				CPackage	_package_response					= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, full_path, EID.REQ, ECommand.UCFE_FILE_IO, BitConverter.GetBytes(session_id_requested),
																		BitConverter.GetBytes(act_writing != null),
																		(act_writing == null) ? new byte[0] : timedate.GetBytes(),
																		(act_writing == null) ? new byte[0] : new byte[1] { (byte) attributes },	// EAttributes are expected to be ubytes instead of enum
																		BitConverter.GetBytes((ushort) path_encoded_requested.Length), path_encoded_requested);
				byte[]		_data_response						= _package_response.Data;
				/* response: session_id_validator, [file_size], [timestamp], [attributes], [file_size] */
				if (_data_response.Length < 4) {
					throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
				}
				uint		_session_id_validator				= BitConverter.ToUInt32(_data_response, 0);
				int			_offset								= 4;
				if (session_id_requested != _session_id_validator) {
					throw new CResponseInvalidSessionIDException(GALMERIX_FileExplorer.TaskName, _package_response);
				}
				// After the 4-byte id comes the same file record used in directory listings, and
				// it must end exactly at the payload end.
				CFileInfo	_file_info							= new CFileInfo(_package_response, ref _offset);
				if (_data_response.Length != _offset) {
					throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
				}

				if (act_file_info_appender_on_open != null) {
					act_file_info_appender_on_open(_file_info);
				}

				// Stays true if the transfer callback throws; the close callback receives it as
				// is_canceled.
				bool				aborted				= true;
				try {
					if (act_reading != null) {
						// read_func(seek_pos, length) sends NEXT with the id, an 8-byte position
						// and a 2-byte length. The reply must be exactly 4 + length bytes, and the
						// data after the id is returned.
						act_reading(_file_info, (seek_pos, length) => {
								cancellation_token.ThrowIfCancellationRequested();
								/* response: session_id_validator, [data_size], [data] */
								_package_response		= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, full_path, EID.NEXT, ECommand.UCFE_FILE_IO, BitConverter.GetBytes(session_id_requested), BitConverter.GetBytes(seek_pos), BitConverter.GetBytes(length));
								_data_response			= _package_response.Data;
								if (_data_response.Length != length + 4) {	
																/* [session_id_validator] + [data] */
									throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
								}
								_session_id_validator	= BitConverter.ToUInt32(_data_response, 0);
								if (session_id_requested != _session_id_validator) {
									throw new CResponseInvalidSessionIDException(GALMERIX_FileExplorer.TaskName, _package_response);
								}

								byte[]	data			= new byte[length];
								Array.Copy(_data_response, 4, data, 0, length);
								return data;
							});
					}
					else {
						// write_func(seek_pos, data) sends NEXT with the id, position, length and
						// data. The 6-byte reply must report the whole block as written, otherwise
						// CResponseCommandErrorException is thrown. The length is cast to ushort,
						// so a block holds at most 65535 bytes.
						act_writing(_file_info, (seek_pos, data_to_write) => {
								cancellation_token.ThrowIfCancellationRequested();
								/* response: session_id_validator, [bytes_written] */
								ushort	length					= (ushort) data_to_write.Length;
								_package_response				= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, full_path, EID.NEXT, ECommand.UCFE_FILE_IO, BitConverter.GetBytes(session_id_requested), BitConverter.GetBytes(seek_pos), BitConverter.GetBytes(length), data_to_write);
								                                // [session_id_validator] + [seek_pos] + [bytes_to_write] + [data_to_write]
								_data_response					= _package_response.Data;
								if (_data_response.Length != 4 + 2) {	
																/* [session_id_validator] + [bytes_written] */
									throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
								}
								_session_id_validator			= BitConverter.ToUInt32(_data_response, 0);
								if (session_id_requested != _session_id_validator) {
									throw new CResponseInvalidSessionIDException(GALMERIX_FileExplorer.TaskName, _package_response);
								}
								ushort	length_transferred		= BitConverter.ToUInt16(_data_response, 4);
								if (data_to_write.Length != length_transferred) {
									throw new CResponseCommandErrorException(GALMERIX_FileExplorer.TaskName, _package_response, "bytes_written is not equals to data_to_write.Length");
								}
							});
					}
					// Reached only when the transfer callback returned normally.
					aborted						= false;
				}
				finally {
							// The close runs on success and on failure. Its errors, including
							// exceptions from the close callback, are swallowed, while a failure
							// raised by the transfer still propagates after the reset.
							try {
								/* response: session_id_validator, [file_size], [timestamp], [attributes], [file_size] */
								_package_response				= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, full_path, EID.CAN, ECommand.UCFE_FILE_IO, BitConverter.GetBytes(session_id_requested));
								_data_response					= _package_response.Data;
								if (_data_response.Length < 4) {
									throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
								}
								_session_id_validator			= BitConverter.ToUInt32(_data_response, 0);
								if (session_id_requested != _session_id_validator) {
									throw new CResponseInvalidSessionIDException(GALMERIX_FileExplorer.TaskName, _package_response);
								}
								_offset							= 4;
								_file_info						= new CFileInfo(_package_response, ref _offset);
								if (_data_response.Length != _offset) {
									throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
								}
								if (act_file_info_appender_on_close != null) {
									act_file_info_appender_on_close(aborted, _file_info);
								}
							}
							catch {	// hide other exceptions
							}
							finally {
								GALMERIX_FileExplorer._Command_Reset(confirmation, full_path, ECommand.UCFE_FILE_IO);
							}
				}
			}
		}
		/// <summary>
		/// Has the terminal copy or move one of its own files. REQ carries the id, the move flag
		/// and both paths; the reply gives the total size and the destination record. NEXT requests
		/// poll the bytes left and pass them to act_notifier until zero arrives or the notifier
		/// returns false. CAN sends the aborted flag and returns whether the source and destination
		/// were deleted, plus the destination record when it still exists.
		/// </summary>
		private static void					_Command_FileLocalCopyOrMove(CConfirmation confirmation, CancellationToken cancellation_token, string full_path_src, string full_path_dst, bool is_moving, Action<CFileInfo> act_dst_file_info_appender_on_open, Action<bool, bool, bool, CFileInfo> act_dst_file_info_appender_on_close, Func<ulong, ulong, bool> act_notifier) {
			if (full_path_src == null) {
				throw new ArgumentNullException("full_path_src");
			}
			if (full_path_dst == null) {
				throw new ArgumentNullException("full_path_dst");
			}
			if (act_notifier == null) {
				throw new ArgumentNullException("act_notifier");
			}
			lock (GALMERIX_FileExplorer._mutex_cmd_file_local_copy_or_move) {
				// Both paths joined by a newline serve as the text for prompts and resets.
				string		error_description					= string.Format("{0}\n{1}", full_path_src, full_path_dst);
				GALMERIX_FileExplorer._Command_Reset(confirmation, error_description, ECommand.UCFE_FILE_LOCAL_COPY_OR_MOVE);

				byte[]		path_encoded_requested_src			= Encoding.GetBytes(full_path_src);
				byte[]		path_encoded_requested_dst			= Encoding.GetBytes(full_path_dst);
				uint		session_id_requested				= (uint) (new Random()).Next(int.MinValue, int.MaxValue);
				CPackage	_package_response					= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, error_description, EID.REQ, ECommand.UCFE_FILE_LOCAL_COPY_OR_MOVE, BitConverter.GetBytes(session_id_requested),
																		BitConverter.GetBytes(is_moving),
																		BitConverter.GetBytes((ushort) path_encoded_requested_src.Length), path_encoded_requested_src,
																		BitConverter.GetBytes((ushort) path_encoded_requested_dst.Length), path_encoded_requested_dst);
				byte[]		_data_response						= _package_response.Data;
				/* response: session_id_validator, transfer_size, [dst_file_info] */
				if (_data_response.Length < 4 + 8) {
					throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
				}
				uint		_session_id_validator				= BitConverter.ToUInt32(_data_response, 0);
				ulong		_transfer_size						= BitConverter.ToUInt64(_data_response, 4);
				int			_offset								= 4 + 8;
				if (session_id_requested != _session_id_validator) {
					throw new CResponseInvalidSessionIDException(GALMERIX_FileExplorer.TaskName, _package_response);
				}
				CFileInfo	_dst_file_info						= new CFileInfo(_package_response, ref _offset);
				if (_data_response.Length != _offset) {
					throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
				}

				if (act_dst_file_info_appender_on_open != null) {
					act_dst_file_info_appender_on_open(_dst_file_info);
				}

				bool				aborted				= true;
				try {
					while (true) {
						cancellation_token.ThrowIfCancellationRequested();
						/* response: session_id_validator, transfer_left */
						_package_response			= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, error_description, EID.NEXT, ECommand.UCFE_FILE_LOCAL_COPY_OR_MOVE, BitConverter.GetBytes(session_id_requested));
						_data_response				= _package_response.Data;
						if (_data_response.Length != 4 + 8) {
							throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
						}
						_session_id_validator		= BitConverter.ToUInt32(_data_response, 0);
						// Bytes still to transfer; zero ends the loop as a success.
						ulong		_transfer_left	= BitConverter.ToUInt64(_data_response, 4);
						if (session_id_requested != _session_id_validator) {
							throw new CResponseInvalidSessionIDException(GALMERIX_FileExplorer.TaskName, _package_response);
						}
						// A false return stops polling with aborted still true, which the CAN
						// request reports to the terminal.
						if (!act_notifier(_transfer_size, _transfer_left)) {
							break;
						}
						else if (_transfer_left == 0) {
							aborted				= false;
							break;
						}
					}
				}
				finally {
							try {
								/* response: session_id_validator, is_deleted_src, is_deleted_dst, [dst_file_info] */
								_package_response				= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, error_description, EID.CAN, ECommand.UCFE_FILE_LOCAL_COPY_OR_MOVE, BitConverter.GetBytes(session_id_requested),
																		BitConverter.GetBytes(aborted));
								_data_response					= _package_response.Data;
								if (_data_response.Length < 4 + 1 + 1) {
									throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
								}
								_session_id_validator			= BitConverter.ToUInt32(_data_response, 0);
								if (session_id_requested != _session_id_validator) {
									throw new CResponseInvalidSessionIDException(GALMERIX_FileExplorer.TaskName, _package_response);
								}
								bool	is_deleted_src			= BitConverter.ToBoolean(_data_response, 4);
								bool	is_deleted_dst			= BitConverter.ToBoolean(_data_response, 5);
								_offset							= 4 + 1 + 1;
								// A deleted destination comes with no file record, so exactly 6
								// bytes are expected in that case.
								_dst_file_info					= is_deleted_dst ? null : new CFileInfo(_package_response, ref _offset);
								if (_data_response.Length != _offset) {
									throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, _package_response);
								}
								if (act_dst_file_info_appender_on_close != null) {
									act_dst_file_info_appender_on_close(aborted, is_deleted_src, is_deleted_dst, _dst_file_info);
								}
							}
							catch {	// hide other exceptions
							}
							finally {
								GALMERIX_FileExplorer._Command_Reset(confirmation, error_description, ECommand.UCFE_FILE_LOCAL_COPY_OR_MOVE);
							}
				}
			}
		}
		/// <summary>
		/// The single-request commands follow: one REQ, an ACKEND reply, and an exact-length
		/// payload. Here the time (8), attributes (1) and the length-prefixed path are sent, and
		/// the created directory's record comes back.
		/// </summary>
		private static CFileInfo				_Command_CreateDirectory(CConfirmation confirmation, string full_path, STimeDate timedate, EAttributes attributes) {
			if (full_path == null) {
				throw new ArgumentNullException("full_path");
			}

			byte[]		path_encoded_requested	= Encoding.GetBytes(full_path);
			CPackage	package_response		= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, full_path, EID.REQ, ECommand.UCFE_CREATE_DIRECTORY, timedate.GetBytes(), new byte[1] { (byte) attributes },	// EAttributes are expected to be ubytes instead of enum
																BitConverter.GetBytes((ushort) path_encoded_requested.Length), path_encoded_requested);
			byte[]		data_response			= package_response.Data;
			/* response: file_info */
			if (package_response.ID != EID.ACKEND) {
				throw new CInvalidIDOfResponseException(GALMERIX_FileExplorer.TaskName, package_response);
			}
			int			offset					= 0;
			CFileInfo	file_info				= new CFileInfo(package_response, ref offset);
			if (data_response.Length != offset) {
				throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, package_response);
			}
			return file_info;
		}
		/// <summary>
		/// Both paths go out length-prefixed, and the reply is the item's record after the change.
		/// </summary>
		private static CFileInfo				_Command_RenameOrMove(CConfirmation confirmation, string full_path_old, string full_path_new) {
			if (full_path_old == null) {
				throw new ArgumentNullException("full_path_old");
			}
			if (full_path_new == null) {
				throw new ArgumentNullException("full_path_new");
			}

			byte[]		path_encoded_requested_old	= Encoding.GetBytes(full_path_old);
			byte[]		path_encoded_requested_new	= Encoding.GetBytes(full_path_new);
			CPackage	package_response		= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, string.Format("{0}\n{1}", full_path_old, full_path_new), EID.REQ, ECommand.UCFE_RENAME_OR_MOVE,
																BitConverter.GetBytes((ushort) path_encoded_requested_old.Length), path_encoded_requested_old,
																BitConverter.GetBytes((ushort) path_encoded_requested_new.Length), path_encoded_requested_new);
			byte[]		data_response			= package_response.Data;
			/* response: file_info */
			if (package_response.ID != EID.ACKEND) {
				throw new CInvalidIDOfResponseException(GALMERIX_FileExplorer.TaskName, package_response);
			}
			int			offset					= 0;
			CFileInfo	file_info				= new CFileInfo(package_response, ref offset);
			if (data_response.Length != offset) {
				throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, package_response);
			}
			return file_info;
		}
		/// <summary>
		/// Success is an empty ACKEND; any payload is rejected.
		/// </summary>
		private static void					_Command_Delete(CConfirmation confirmation, string full_path) {
			if (full_path == null) {
				throw new ArgumentNullException("full_path");
			}

			byte[]		path_encoded_requested	= Encoding.GetBytes(full_path);
			CPackage	package_response		= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, full_path, EID.REQ, ECommand.UCFE_REMOVE,
																BitConverter.GetBytes((ushort) path_encoded_requested.Length), path_encoded_requested);
			byte[]		data_response			= package_response.Data;
			/* response: _nop */
			if (package_response.ID != EID.ACKEND) {
				throw new CInvalidIDOfResponseException(GALMERIX_FileExplorer.TaskName, package_response);
			}
			if (data_response.Length > 0) {
				throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, package_response);
			}
		}
		private static CFileInfo				_Command_ChangeTimedateAttrs(CConfirmation confirmation, CancellationToken cancellation_token, string full_path, STimeDate timedate_new, EAttributes attributes_new) {
			if (full_path == null) {
				throw new ArgumentNullException("full_path");
			}

			byte[]		path_encoded_requested					= Encoding.GetBytes(full_path);
			CPackage	package_response						= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, full_path, EID.REQ, ECommand.UCFE_CHANGE_TIMEDATE_ATTRS, timedate_new.GetBytes(), new byte[1] { (byte) attributes_new },
																	BitConverter.GetBytes((ushort) path_encoded_requested.Length), path_encoded_requested);
			byte[]		data_response							= package_response.Data;
			/* response: file_info */
			if (package_response.ID != EID.ACKEND) {
				throw new CInvalidIDOfResponseException(GALMERIX_FileExplorer.TaskName, package_response);
			}
			int			offset									= 0;
			CFileInfo	file_info								= new CFileInfo(package_response, ref offset);
			if (data_response.Length != offset) {
				throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, package_response);
			}
			return file_info;
		}
		/// <summary>
		/// Takes no arguments and expects an empty ACKEND; the volume cache is not touched here.
		/// </summary>
		private static void					_Command_FormatDFAndReset(CConfirmation confirmation) {
			CPackage	package_response						= GALMERIX_FileExplorer._RequestPackageDefault(confirmation, null, EID.REQ, ECommand.UCFE_FORMAT_DF_AND_RESET);
			byte[]		data_response							= package_response.Data;
			/* response: _null */
			if (package_response.ID != EID.ACKEND) {
				throw new CInvalidIDOfResponseException(GALMERIX_FileExplorer.TaskName, package_response);
			}
			if (data_response.Length > 0) {
				throw new CResponseInvalidDataLengthException(GALMERIX_FileExplorer.TaskName, package_response);
			}
		}

		/* high-level functions */

		public static Dictionary<byte, CVolume>	GetDictChildVolumes(CConfirmation confirmation) {
			// Loads the volume list on first use and returns the cached dictionary afterwards. It
			// shares one lock with UpdateDictChildVolumes and DiscardDictChildVolumes.
			lock (GALMERIX_FileExplorer._mutex_child_volumes) {
				if (GALMERIX_FileExplorer._dict_child_volumes == null) {
					GALMERIX_FileExplorer.UpdateDictChildVolumes(confirmation);
				}
				return GALMERIX_FileExplorer._dict_child_volumes;
			}
		}
		/// <summary>
		/// Fetches all volumes and rebuilds the cache. A repeated volume number makes ToDictionary
		/// throw before the assignment, so the old cache stays.
		/// </summary>
		public static Dictionary<byte, CVolume>	UpdateDictChildVolumes(CConfirmation confirmation) {
			lock (GALMERIX_FileExplorer._mutex_child_volumes) {
				return GALMERIX_FileExplorer._dict_child_volumes
						= GALMERIX_FileExplorer._Command_GetVolumes(confirmation).ToDictionary(volume_info => volume_info.Volume, volume_info => new CVolume(volume_info));
			}
		}
		/// <summary>
		/// Existing CVolume objects keep working, but the next lookup creates new ones with empty
		/// child caches.
		/// </summary>
		public static void						DiscardDictChildVolumes() {
			lock (GALMERIX_FileExplorer._mutex_child_volumes) {
				GALMERIX_FileExplorer._dict_child_volumes	= null;
			}
		}

		public static void						FormatDFAndReset(CConfirmation confirmation) {
			GALMERIX_FileExplorer._Command_FormatDFAndReset(confirmation);
		}

		/// <summary>
		/// Resolves a terminal path such as "1:\LOGS\A.TXT" by lowercasing it and splitting at
		/// backslashes. "1:" selects the volume, then "logs" and "a.txt" are looked up in the
		/// cached child listings, fetching any that are missing. A trailing backslash yields an
		/// empty segment and throws CFileDirectoryNotFoundException.
		/// </summary>
		public static CItem			GetItemByPath(CConfirmation confirmation, CancellationToken cancellation_token, string full_path) {
			bool				is_volume				= true;
			CItem				item					= null;
			foreach (string subpath in full_path.ToLower().Split('\\')) {
				cancellation_token.ThrowIfCancellationRequested();
				if (is_volume) {
					is_volume			= false;

					byte				volume					= 255;
					// The volume number in the exception stays 255 when the colon is missing.
					// byte.TryParse sets it to 0 when parsing fails, and it holds the parsed
					// number when only the lookup fails.
					if (!subpath.EndsWith(":") || !byte.TryParse(subpath.Substring(0, subpath.Length - 1), out volume) || !GALMERIX_FileExplorer.GetDictChildVolumes(confirmation).TryGetValue(volume, out CVolume volume_info)) {
						throw new CVolumeNotFoundException(volume, null);
					}
					item				= volume_info;
				}
				else {
					if (!item.IsDirectory || !item.GetDictChildFileDirectories(confirmation, cancellation_token).TryGetValue(subpath, out CFileDirectory item_child)) {
						throw new CFileDirectoryNotFoundException(item, subpath, null);
					}
					item				= item_child;
				}
			}
			return item;
		}
		/// <summary>
		/// A path naming just a volume resolves to a CVolume, which is not a CFileDirectory, so it
		/// throws here.
		/// </summary>
		public static CFileDirectory	GetFileDirectoryByPath(CConfirmation confirmation, CancellationToken cancellation_token, string full_path) {
			CFileDirectory	item				= GALMERIX_FileExplorer.GetItemByPath(confirmation, cancellation_token, full_path) as CFileDirectory;
			if (item == null) {
				throw new CFileDirectoryNotFoundException(null, full_path, null);
			}
			return item;
		}

		/// <summary>
		/// Returns the entry for a terminal path, creating it on the first request, and creates the
		/// folder for its local copy. A new entry starts inactive; see DateTimeActiveFrom. Lookups
		/// ignore case.
		/// </summary>
		public static CFSWEntry		AddWatchedFile(string full_path_terminal) {
			lock (GALMERIX_FileExplorer._mutex_fsw_entries) {
				if (!GALMERIX_FileExplorer._dict_fsw_entries_terminal.TryGetValue(full_path_terminal.ToLower(), out CFSWEntry fsw_entry)) {
					// The colon is removed, so "1:\LOGS\A.TXT" becomes the relative "1\LOGS\A.TXT"
					// and lands in TempWatchedFolder\1\LOGS\A.TXT.
					string	full_path_local   = Path.Combine(GALMERIX_FileExplorer.TempWatchedFolder, full_path_terminal.Replace(":", ""));
					Directory.CreateDirectory(Path.GetDirectoryName(full_path_local));
					fsw_entry	= new CFSWEntry(full_path_local, full_path_terminal);
					GALMERIX_FileExplorer._dict_fsw_entries_local[full_path_local.ToLower()]		= fsw_entry;
					GALMERIX_FileExplorer._dict_fsw_entries_terminal[full_path_terminal.ToLower()]	= fsw_entry;
				}
				return fsw_entry;
			}
		}
		/// <summary>
		/// Snapshot of the entries in state Changed. Each is reset to Intact before returning, so a
		/// change is reported once.
		/// </summary>
		public static CFSWEntry[]	GetChangedFiles() {
			lock (GALMERIX_FileExplorer._mutex_fsw_entries) {
				CFSWEntry[]	fsw_entries	= GALMERIX_FileExplorer._dict_fsw_entries_terminal.Values.Where(fsw_entry => fsw_entry.State == CFSWEntry.EState.Changed).ToArray();
				foreach (CFSWEntry fsw_entry in fsw_entries) {
					fsw_entry.State		= CFSWEntry.EState.Intact;
				}
				return fsw_entries;
			}
		}
		/// <summary>
		/// Switches watcher events off, then deletes everything under TempFolder, walking the
		/// enumeration backwards so items listed after their folder are removed before it.
		/// Attributes are reset first so read-only items can be deleted, and failures are ignored.
		/// Events are not switched back on here, and the watched entries stay in the dictionaries.
		/// </summary>
		public static void			ClearCachedFiles() {
			GALMERIX_FileExplorer._file_system_watcher.EnableRaisingEvents = false;
			foreach (FileSystemInfo file_system_info in new DirectoryInfo(GALMERIX_FileExplorer.TempFolder).EnumerateFileSystemInfos("*.*", SearchOption.AllDirectories).Reverse()) {
				try {
					file_system_info.Attributes	= FileAttributes.Normal;
					file_system_info.Delete();
				}
				catch {
				}
			}
		}

		/// <summary>
		/// Runs on first use of the class. It creates both temp folders, then a watcher over
		/// TempWatchedFolder and its subfolders for name, attribute and write changes. Handlers
		/// look up the lowercased local path and only update entries whose DateTimeActiveFrom has
		/// passed.
		/// </summary>
		static GALMERIX_FileExplorer() {
			Directory.CreateDirectory(GALMERIX_FileExplorer.TempDragAndDropFolder);
			Directory.CreateDirectory(GALMERIX_FileExplorer.TempWatchedFolder);

			GALMERIX_FileExplorer._file_system_watcher	= new FileSystemWatcher(GALMERIX_FileExplorer.TempWatchedFolder, "*.*");
			GALMERIX_FileExplorer._file_system_watcher.NotifyFilter	= NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.LastWrite;
			GALMERIX_FileExplorer._file_system_watcher.Changed	+= (sender, args) => {
					// AddWatchedFile adds entries under the same lock on another thread.
					lock (GALMERIX_FileExplorer._mutex_fsw_entries) {
						string	changed_local_path_lowercase	= args.FullPath.ToLower();
						if (GALMERIX_FileExplorer._dict_fsw_entries_local.TryGetValue(changed_local_path_lowercase, out CFSWEntry fsw_entry) && fsw_entry.DateTimeActiveFrom <= DateTime.Now) {
							if (args.ChangeType == WatcherChangeTypes.Changed) {
								fsw_entry.State		= CFSWEntry.EState.Changed;
							}
							else if (args.ChangeType == WatcherChangeTypes.Created) {
								fsw_entry.State		= CFSWEntry.EState.New;
							}
							else if (args.ChangeType == WatcherChangeTypes.Deleted) {
								fsw_entry.State		= CFSWEntry.EState.Removed;
							}
						}
					}
				};
			// A rename marks an active entry at the old path Removed and an active entry at the
			// new path New.
			GALMERIX_FileExplorer._file_system_watcher.Renamed	+= (sender, args) => {
					lock (GALMERIX_FileExplorer._mutex_fsw_entries) {
						string	renamed_from_local_path_lowercase	= args.OldFullPath.ToLower();
						if (GALMERIX_FileExplorer._dict_fsw_entries_local.TryGetValue(renamed_from_local_path_lowercase, out CFSWEntry fsw_entry_from) && fsw_entry_from.DateTimeActiveFrom <= DateTime.Now) {
							fsw_entry_from.State		= CFSWEntry.EState.Removed;
						}

						string	renamed_to_local_path_lowercase	= args.FullPath.ToLower();
						if (GALMERIX_FileExplorer._dict_fsw_entries_local.TryGetValue(renamed_to_local_path_lowercase, out CFSWEntry fsw_entry_to) && fsw_entry_to.DateTimeActiveFrom <= DateTime.Now) {
							fsw_entry_to.State			= CFSWEntry.EState.New;
						}
					}
				};
			GALMERIX_FileExplorer._file_system_watcher.IncludeSubdirectories	= true;
			GALMERIX_FileExplorer._file_system_watcher.EnableRaisingEvents		= true;
		}

		/// <summary>
		/// Localized text per terminal file result. Values without a case, such as any number above
		/// 19, are formatted into a generic unknown-error message.
		/// </summary>
		public static string	GetUserFriendlyFileResultDescription(EFileResult file_result) {
			switch (file_result) {
				case EFileResult.OK				: return GALMERIX_Localization.GetCurrentLocalization("Succeeded");
				case EFileResult.DISK_ERR		: return GALMERIX_Localization.GetCurrentLocalization("A hard error occured in the low level disk I/O layer");
				case EFileResult.INT_ERR		: return GALMERIX_Localization.GetCurrentLocalization("Assertion failed");
				case EFileResult.NOT_READY		: return GALMERIX_Localization.GetCurrentLocalization("The physical drive cannot work");
				case EFileResult.NO_FILE			: return GALMERIX_Localization.GetCurrentLocalization("Could not find the file");
				case EFileResult.NO_PATH		: return GALMERIX_Localization.GetCurrentLocalization("Could not find the path");
				case EFileResult.INVALID_NAME	: return GALMERIX_Localization.GetCurrentLocalization("The path name format is invalid");
				case EFileResult.DENIED			: return GALMERIX_Localization.GetCurrentLocalization("Access denied due to prohibited access or directory full");
				case EFileResult.EXIST			: return GALMERIX_Localization.GetCurrentLocalization("File/directory already exists");
				case EFileResult.INVALID_OBJECT	: return GALMERIX_Localization.GetCurrentLocalization("The file/directory object is invalid");
				case EFileResult.WRITE_PROTECTED: return GALMERIX_Localization.GetCurrentLocalization("The physical drive is write protected");
				case EFileResult.INVALID_DRIVE	: return GALMERIX_Localization.GetCurrentLocalization("The logical drive number is invalid");
				case EFileResult.NOT_ENABLED	: return GALMERIX_Localization.GetCurrentLocalization("The volume has no work area");
				case EFileResult.NO_FILESYSTEM	: return GALMERIX_Localization.GetCurrentLocalization("There is no valid FAT volume");
				case EFileResult.MKFS_ABORTED	: return GALMERIX_Localization.GetCurrentLocalization("The f_mkfs() aborted due to any parameter error");
				case EFileResult.TIMEOUT		: return GALMERIX_Localization.GetCurrentLocalization("Could not get a grant to access the volume within defined period");
				case EFileResult.LOCKED			: return GALMERIX_Localization.GetCurrentLocalization("The operation is rejected according to the file sharing policy");
				case EFileResult.NOT_ENOUGH_CORE: return GALMERIX_Localization.GetCurrentLocalization("LFN working buffer could not be allocated");
				case EFileResult.TOO_MANY_OPEN_FILES: return GALMERIX_Localization.GetCurrentLocalization("Number of open files > _FS_SHARE");
				case EFileResult.INVALID_PARAMETER: return GALMERIX_Localization.GetCurrentLocalization("Given parameter is invalid");
				default							: return string.Format(GALMERIX_Localization.GetCurrentLocalization("Unknown file system error: `"), (uint) file_result);
			}
		}
		/// <summary>
		/// Terminal attribute byte. The values are single bits, except AM_LFN (0x0F, the four low
		/// bits together) and AM_ABSENT (0xFF, all bits), which Download passes where no attributes
		/// are sent.
		/// </summary>
		[Flags()]
		public enum EAttributes {
			None		= 0,
			AM_RDO		= 0x01,	/* Read only */
			AM_HID		= 0x02,	/* Hidden */
			AM_WRO		= 0x04,	/* System */
			AM_VOL		= 0x08,	/* Volume label */
			AM_LFN		= 0x0F,	/* LFN entry */
			AM_DIR		= 0x10,	/* Directory */
			AM_ARC		= 0x20,	/* Archive */
			AM_ABSENT	= 0xFF,
		}
		/// <summary>
		/// Display flags with the same bit values as EAttributes, so a cast between the two keeps
		/// each bit's meaning.
		/// </summary>
		[Flags()]
		public enum EDisplayAttributes {
			none                        = 0x00,
			R                           = 0x01,	    /* Read only */
			H                           = 0x02,	    /* Hidden */
			W                           = 0x04,	    /* System */
			V                           = 0x08,	    /* Volume label */
			L                           = 0x0F,	    /* LFN entry */
			D                           = 0x10,	    /* Directory */
			A                           = 0x20,	    /* Archive */
		}
		/// <summary>
		/// Open-mode bits. FA_OPEN_EXISTING equals None (0), so a flag test cannot detect it.
		/// </summary>
		[Flags()]
		public enum EFileAccess {
			None						= 0,
			FA_READ						= 0x01,
			FA_OPEN_EXISTING			= 0x00,
			FA_WRITE					= 0x02,
			FA_CREATE_NEW				= 0x04,
			FA_CREATE_ALWAYS			= 0x08,
			FA_OPEN_ALWAYS				= 0x10,
			FA__WRITTEN					= 0x20,
			FA__DIRTY					= 0x40,
			FA__ERROR					= 0x80,
		}
		/// <summary>
		/// Terminal file results, taken from the NacHigh value of a CResponseNacHighException in
		/// _PrecessExceptionDefault; OK is 0.
		/// </summary>
		public enum EFileResult {
			OK							= 0,
			DISK_ERR					= 1,			/* (FR_DISK_ERR) A hard error occured in the low level disk I/O layer */
			INT_ERR						= 2,			/* (FR_INTERNAL) Assertion failed */
			NOT_READY					= 3,			/* (FR_NOT_READY) The physical drive cannot work */
			NO_FILE						= 4,			/* (FR_NO_FILE) Could not find the file */
			NO_PATH						= 5,			/* (FR_NO_PATH) Could not find the path */
			INVALID_NAME				= 6,			/* (FR_INVALID_NAME) The path name format is invalid */
			DENIED						= 7,			/* (FR_DENIED) Access denied due to prohibited access or directory full */
			EXIST						= 8,			/* (FR_EXIST) File/directory already exists */
			INVALID_OBJECT				= 9,			/* (FR_INVALID_OBJECT) The file/directory object is invalid */
			WRITE_PROTECTED				= 10,			/* (FR_WRITE_PROTECTED) The physical drive is write protected */
			INVALID_DRIVE				= 11,			/* (FR_INVALID_DRIVE) The logical drive number is invalid */
			NOT_ENABLED					= 12,			/* (FR_NOT_ENABLED) The volume has no work area */
			NO_FILESYSTEM				= 13,			/* (FR_NO_FILESYSTEM) There is no valid FAT volume */
			MKFS_ABORTED				= 14,			/* (FR_MKFS_ABORTED) The f_mkfs() aborted due to any parameter error */
			TIMEOUT						= 15,			/* (FR_TIMEOUT) Could not get a grant to access the volume within defined period */
			LOCKED						= 16,			/* (FR_LOCKED) The operation is rejected according to the file sharing policy */
			NOT_ENOUGH_CORE				= 17,			/* (FR_NOT_ENOUGH_CORE) LFN working buffer could not be allocated */
			TOO_MANY_OPEN_FILES			= 18,			/* (FR_TOO_MANY_OPEN_FILES) Number of open files > _FS_SHARE */
			INVALID_PARAMETER			= 19			/* (FR_INVALID_PARAMETER) Given parameter is invalid */
		}
	}
}
