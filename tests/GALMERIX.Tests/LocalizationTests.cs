/*
 * Reads language files written to temporary files and checks lookup, the filling of backtick
 * placeholders, fallback to the English text and rejection of bad files. It also checks selecting
 * a language by name through the static GALMERIX_Localization.
 */
using System;
using System.IO;
using Xunit;

namespace BrineVex.Tests
{
    public class LocalizationTests
    {
        private static string WriteLanguageFile(string items)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".uniqcmdlang");
            // Wraps the given Item elements in a Localization root whose Code, Name and Language
            // attributes the reader takes in.
            File.WriteAllText(path, "<Localization Code=\"RU\" Name=\"Russian\" Language=\"Русский\">" + items + "</Localization>");
            return path;
        }

        [Fact]
        public void LanguageFileIsReadAndBacktickPlaceholdersAreFilled()
        {
            var language = new GALMERIX_Localization.CLanguage(WriteLanguageFile(
                "<Item Name=\"` of ` bytes\" Localization=\"` из ` байт\" /><Item Name=\"Two\\nlines\" Localization=\"Две\\nстроки\" />"));

            // The code comes back in lower case, even though the file says RU.
            Assert.Equal("ru", language.Code);
            Assert.Equal("Russian", language.Name);
            // Each backtick becomes a numbered placeholder in turn, so string.Format fills them in
            // order, here with 3 and then 10.
            Assert.Equal("3 из 10 байт", string.Format(language.GetLocalization("` of ` bytes"), 3, 10));
            // A backslash followed by n in the file's attributes becomes a real line break in both
            // the key and the translation.
            Assert.Equal("Две\nстроки", language.GetLocalization("Two\nlines"));
            // A text the file does not translate falls back to the English original.
            Assert.Equal("Copy 1 of 2", string.Format(language.GetLocalization("Copy ` of `"), 1, 2));
        }

        [Theory]
        [InlineData("<Item Name=\"A\" Localization=\"1\" /><Item Name=\"A\" Localization=\"2\" />")]
        [InlineData("<Thing Name=\"A\" Localization=\"1\" />")]
        [InlineData("<Item Name=\"A\" />")]
        public void DuplicateOrBadItemFailsTheWholeFile(string items)
        {
            // Any one bad item makes the whole file fail with FormatException: a repeated name, an
            // element other than Item, or an Item with no Localization.
            Assert.Throws<FormatException>(() => new GALMERIX_Localization.CLanguage(WriteLanguageFile(items)));
        }

        [Fact]
        public void UnknownLanguageNameLeavesTheCurrentLanguage()
        {
            Assert.True(GALMERIX_Localization.SelectLanguageByName("ENGLISH"));
            // An unknown name returns false and changes nothing, so English, whose code is the
            // default, stays selected.
            Assert.False(GALMERIX_Localization.SelectLanguageByName("Klingon"));
            Assert.Equal(GALMERIX_Localization.DefaultLanguageCode, GALMERIX_Localization.CurrentLanguageCode);
            Assert.Equal("Response timeout for 5", string.Format(GALMERIX_Localization.GetCurrentLocalization("Response timeout for `"), 5));
        }
    }
}
