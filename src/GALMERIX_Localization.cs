/*
 * Loads translation tables from XML files found beside the executable when the class is first
 * used, keeping each parsed language in a list indexed by its lowercased display name.
 * SelectLanguageByName sets a shared index into that list, with -1 meaning the built-in default
 * language. Lookups go through _GetLocalization, which tries the selected language's table, then a
 * shared default cache, and finally converts the key itself and caches the result. In every stored
 * text, backtick separators become numbered String.Format placeholders and literal \n sequences
 * become newlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace BrineVex
{
	public static class GALMERIX_Localization
	{
		public class CLanguage
		{
			public String Code { get; private set; }
			public String Name { get; private set; }
			public String Language { get; private set; }

			internal Dictionary<String, String> _dict_localizations = new Dictionary<string,string>();

			/// <summary>
			/// Parses one file. The root must be Localization with Code, Name and Language
			/// attributes, and every child element must be an Item with Name and Localization
			/// attributes. Any other element, missing attribute or repeated item name throws
			/// FormatException, so a file never yields a partly filled language. Item names get
			/// only the \n conversion, never placeholders.
			/// </summary>
			public CLanguage(String filename)
			{
				XDocument local_xdoc = XDocument.Load(filename);

				XElement local_xroot = local_xdoc.Root;
				if(local_xroot == null || local_xroot.Name != "Localization")
					throw new FormatException("Missing or invalid root element.");

				XAttribute local_xa_code = local_xroot.Attribute("Code");
				XAttribute local_xa_name = local_xroot.Attribute("Name");
				XAttribute local_xa_language = local_xroot.Attribute("Language");
				if(local_xa_code == null || local_xa_name == null || local_xa_language == null)
					throw new FormatException("Missing attributes for root element.");

				Code = local_xa_code.Value.ToLower();
				Name = local_xa_name.Value;
				Language = local_xa_language.Value;

				XAttribute local_xa_item_name;
				XAttribute local_xa_localization;
				String local_str_name;
				String local_str_localization;
				foreach(XElement local_xe in local_xroot.Nodes().OfType<XElement>())
				{
					local_xa_item_name = local_xe.Attribute("Name");
					local_xa_localization = local_xe.Attribute("Localization");
					if(local_xe.Name != "Item" || local_xa_item_name == null || local_xa_localization == null)
						throw new FormatException("invalid item element or missing attributes.");
					local_str_name = local_xa_item_name.Value.Replace("\\n", "\n");
					local_str_localization = GALMERIX_Localization._ConvertLocalization(local_xa_localization.Value);
					if(_dict_localizations.ContainsKey(local_str_name))
						throw new FormatException(String.Format("Duplicate localization: {0}.", local_str_name));

					_dict_localizations[local_str_name] = local_str_localization;
				}
			}

			public String GetLocalization(String name)
			{
				return GALMERIX_Localization._GetLocalization(_dict_localizations, name);
			}
		}

		/// <summary>
		/// _dict_languages maps a lowercased Name to that language's position in _list_languages,
		/// and _current_localization_idx holds such a position, or -1 for the default language.
		/// </summary>
		internal static List<CLanguage> _list_languages = new List<CLanguage>();
		internal static Dictionary<String, Int32> _dict_languages = new Dictionary<string, int>();
		internal static Dictionary<String, String> _dict_default_localizations = new Dictionary<string, string>();
		internal static Int32 _current_localization_idx = -1;

		public static String DefaultLanguageCode { get { return "us"; } }
		public static String DefaultLanguageLanguage { get { return "English"; } }
		public static String DefaultLanguageName { get { return "English"; } }
		public static IEnumerable<CLanguage> AvailiableLanguages { get { return _list_languages; } }

		public static CLanguage CurrentLanguage
		{
			get
			{
				// Any index outside the list, including -1, returns null, which makes the
				// CurrentLanguage* properties fall back to the Default* values.
				if(_list_languages.Count <= _current_localization_idx || _current_localization_idx < 0)
					return null;
				return _list_languages[_current_localization_idx];
			}
		}

		public static String CurrentLanguageCode { get { CLanguage local_current_language = CurrentLanguage; return (local_current_language != null) ? (local_current_language.Code) : (DefaultLanguageCode); } }
		public static String CurrentLanguageLanguage { get { CLanguage local_current_language = CurrentLanguage; return (local_current_language != null) ? (local_current_language.Language) : (DefaultLanguageLanguage); } }
		public static String CurrentLanguageName { get { CLanguage local_current_language = CurrentLanguage; return (local_current_language != null) ? (local_current_language.Name) : (DefaultLanguageName); } }

		/// <summary>
		/// A file that fails to parse is reported in a message box and loading continues with the
		/// next file. When two files share a name, ignoring case, only the first one enumerated is
		/// kept.
		/// </summary>
		static GALMERIX_Localization()
		{
			foreach(String local_str_file in Directory.EnumerateFiles(Application.StartupPath, "*.uniqcmdlang"))
			{
				try
				{
					CLanguage local_language = new CLanguage(local_str_file);

					// The count is read before Add, so it equals the new language's position in
					// the list.
					Int32 local_idx = _list_languages.Count;
					String local_str = local_language.Name.ToLower();
					if(_dict_languages.ContainsKey(local_str))
						continue;

					_list_languages.Add(local_language);
					_dict_languages[local_str] = local_idx;
				}
				catch(Exception local_e)
				{
					MessageBox.Show(local_e.Message);
				}
			}
		}

		/// <summary>
		/// Each backtick closes one segment and opens the next placeholder. For example, "Open ` of
		/// `" splits into "Open ", " of " and "", giving "Open {0} of {1}". With no backtick the
		/// text is returned with only the \n conversion.
		/// </summary>
		private static String _ConvertLocalization(String localization)
		{
			String[] local_array_localization = localization.Split(new Char[] { '`', }, StringSplitOptions.None);
			StringBuilder local_sb = new StringBuilder();

			Int32 local_idx = -1;
			foreach(String local_str in local_array_localization)
			{
				if(0 <= local_idx)
					local_sb.AppendFormat("{{{0}}}", local_idx);

				local_idx++;

				local_sb.Append(local_str);
			}

			return local_sb.ToString().Replace("\\n", "\n");
		}

		private static String _GetLocalization(Dictionary<String, String> dict_localizations, String name)
		{
			String local_str_localization;
			// The reference check skips the first lookup when the default cache itself is passed,
			// since the second lookup covers it.
			if(!Object.ReferenceEquals(dict_localizations, _dict_default_localizations) && dict_localizations.TryGetValue(name, out local_str_localization))
				return local_str_localization;

			if(_dict_default_localizations.TryGetValue(name, out local_str_localization))
				return local_str_localization;

			// An unknown key is converted and becomes its own text. It is stored in the default
			// cache, so later lookups in any language find it there.
			local_str_localization = _ConvertLocalization(name);

			_dict_default_localizations[name] = local_str_localization;
			return local_str_localization;
		}

		/// <summary>
		/// A null name, or the default name in any letter case, selects the default and returns
		/// true. An unknown name leaves the current selection unchanged and returns false.
		/// </summary>
		public static Boolean SelectLanguageByName(String name)
		{
			if(name != null)
				name = name.ToLower();

			if(name == null || name == DefaultLanguageName.ToLower())
			{
				_current_localization_idx = -1;
				return true;
			}

			Int32 local_idx;
			if(_dict_languages.TryGetValue(name, out local_idx))
			{
				_current_localization_idx = local_idx;
				return true;
			}

			return false;
		}

		public static String GetCurrentLocalization(String name)
		{
			CLanguage local_current_language = CurrentLanguage;
			if(local_current_language == null)
				return _GetLocalization(_dict_default_localizations, name);
			return local_current_language.GetLocalization(name);
		}

		/// <summary>
		/// Looks up a resource named by the lowercased code. The as cast yields null when the
		/// resource object is not a Bitmap.
		/// </summary>
		public static Bitmap GetCurrentLocalizationCountryBitmap(string code)
		{
			return GALMERIX_LocalizationFlags.ResourceManager.GetObject(code.ToLower(), GALMERIX_LocalizationFlags.Culture) as Bitmap;
		}
	}
}
