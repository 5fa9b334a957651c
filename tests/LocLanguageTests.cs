/*
 * Tests the LocLanguage localization engine against real JSON files in temporary install and
 * shared folders. Each test writes language files with the helpers below, calls
 * LocLanguage.Localize to load them, then checks lookups through LocLanguage and ObbenixLocalizer
 * and the files written back to disk. The constructor points TzTypesSettings at fresh folders
 * before every test. Tests that rely on the delayed save or on file watching poll with WaitFor
 * instead of asserting at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using IxtaVik;
using Xunit;

// LocLanguage keeps its languages in static state, so the tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxtaVik.Tests
{
    public class LocLanguageTests
    {
        /// <summary>
        /// Fixture strings. English Open and French Open share the numeric ID 42, English Cancel
        /// has neither tooltip nor approval, and French Open is approved while English Open is not.
        /// </summary>
        private const string _enSave = "{ 'id': 'Save', 'text': 'Save', 'tooltip': 'Save the file', 'verified': true }";
        private const string _enOpen = "{ 'id': 42, 'text': 'Open file', 'tooltip': 'Open a file' }";
        private const string _enCancel = "{ 'id': 'Cancel', 'text': 'Cancel' }";
        private const string _frSave = "{ 'id': 'Save', 'text': 'Enregistrer', 'tooltip': 'Enregistrer le fichier', 'verified': true }";
        private const string _frOpen = "{ 'id': 42, 'text': 'Ouvrir', 'tooltip': 'Ouvrir un fichier', 'verified': true }";

        private readonly string _install;
        private readonly string _shared;
        /// <summary>
        /// Shared copies stamped with this version count as written by the same version, which
        /// decides how their strings merge.
        /// </summary>
        private readonly string _version = TzUtils.GetFileVersion();

        /// <summary>
        /// xUnit builds a new instance for each test, so this setup runs before every test.
        /// </summary>
        public LocLanguageTests()
        {
            // Each test gets fresh folders; the shared one exists, as it must when LocLanguage
            // first loads for saving and watching to be on.
            string root = Path.Combine(Path.GetTempPath(), "ixtavik-tests", Guid.NewGuid().ToString("N"));
            _install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
            _shared = Directory.CreateDirectory(Path.Combine(root, "shared")).FullName;
            TzTypesSettings.LocalizationPath = _install;
            TzTypesSettings.CommonLocalizationPath = _shared;
            // Makes French, ID 2, the product language, which ObbenixLocalizer then uses by
            // default.
            TzTypesSettings.ProductLanguageFID = 2;
            // A host has pool threads to spare, so the background save and reload run when their
            // delays end, not one after the other on a small machine's few threads.
            ThreadPool.SetMinThreads(8, 8);
        }

        /// <summary>
        /// Builds one language file's JSON; for example Language(2, null, a, b) gives { 'id': 2,
        /// 'name': 'L2', 'revision': 3, 'strings': [ a, b ] }, and a null version leaves the field
        /// out entirely.
        /// </summary>
        private static string Language(int id, string version, params string[] strings)
        {
            string versionField = version == null ? "" : ", 'version': '" + version + "'";
            return "{ 'id': " + id + ", 'name': 'L" + id + "', 'revision': 3" + versionField + ", 'strings': [ " + string.Join(", ", strings) + " ] }";
        }

        private static void Write(string folder, string file, string content)
        {
            File.WriteAllText(Path.Combine(folder, file), content);
        }

        /// <summary>
        /// Reads a file back from disk and finds one string in it. IDs are compared as text because
        /// an ID may be a number such as 42. The result is null when the file cannot be read or the
        /// ID is absent.
        /// </summary>
        private static LocString Stored(string folder, string file, string id)
        {
            return LocLanguage.GetFromJson(Path.Combine(folder, file))?.strings.FirstOrDefault(s => s.id.ToString() == id);
        }

        /// <summary>
        /// Polls every 50 ms, so the default five seconds is at most 100 checks. The last check is
        /// returned, so a condition met during the final sleep still passes.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds = 5)
        {
            for (int i = 0; i < seconds * 20 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>
        /// Without arguments French gets approved Save and Open only, leaving Cancel untranslated.
        /// </summary>
        private void InstallEnglishAndFrench(params string[] frenchStrings)
        {
            Write(_install, "en.json", Language(1, null, _enSave, _enOpen, _enCancel));
            Write(_install, "fr.json", Language(2, null, frenchStrings.Length > 0 ? frenchStrings : new[] { _frSave, _frOpen }));
        }

        [Fact]
        public void Load_ReadsInstallCopiesMergesSharedCopiesAndSkipsBrokenFiles()
        {
            Write(_install, "fr.json", Language(2, null, _frSave, _frOpen));
            Write(_install, "en.json", Language(1, null, _enSave, _enOpen, _enCancel));
            Write(_install, "broken.json", "{ not json");
            // Another instance's edit at the same version replaces the string, approved or not.
            Write(_shared, "fr.json", Language(2, _version, "{ 'id': 'Save', 'text': 'Sauvegarder', 'verified': false }"));

            // The broken install file must not stop a normal load.
            LocLanguage.Localize(false);

            Assert.Equal(new[] { 1, 2 }, LocLanguage.Languages.Select(l => l.id));
            Assert.Equal(1, LocLanguage.EngLocLanguage.id);
            Assert.Equal("Sauvegarder", LocLanguage.FindById(2)["Save"].text);
            Assert.Equal("Ouvrir", LocLanguage.FindById(2)["42"].text);
            // Existing shared copies are rewritten, keeping the old one; missing ones are not made.
            Assert.Equal("Sauvegarder", Stored(_shared, "fr.json", "Save").text);
            Assert.Equal("Ouvrir", Stored(_shared, "fr.json", "42").text);
            // The rewrite keeps the previous shared copy beside it as fr.json.bak.
            Assert.True(File.Exists(Path.Combine(_shared, "fr.json.bak")));
            Assert.False(File.Exists(Path.Combine(_shared, "en.json")));
            // The shared files are also backed up once into a folder named by a version string.
            Assert.True(File.Exists(Path.Combine(_shared, "11.2.2.1620", "fr.json")));
        }

        [Fact]
        public void Load_OlderSharedCopyAddsOnlyApprovedStrings()
        {
            InstallEnglishAndFrench();
            // An older version, 0.1: its approved Save replaces the install text, while its
            // unapproved 42 is ignored and Ouvrir stays.
            Write(_shared, "fr.json", Language(2, "0.1", "{ 'id': 'Save', 'text': 'Sauvegarder', 'verified': true }", "{ 'id': 42, 'text': 'Ouvrir vite', 'verified': false }"));

            LocLanguage.Localize(false);

            Assert.Equal("Sauvegarder", LocLanguage.FindById(2)["Save"].text);
            Assert.Equal("Ouvrir", LocLanguage.FindById(2)["42"].text);
        }

        [Fact]
        public void Lookup_IndexerStringsInOrderAndAliasesByEnglishText()
        {
            InstallEnglishAndFrench(_frSave, _frOpen, "{ 'id': 'Cancel', 'text': 'Annuler', 'verified': false }");
            LocLanguage.Localize(false);
            LocLanguage french = LocLanguage.FindById(2);

            // The indexer gives null for an unknown ID rather than throwing.
            Assert.Null(french["No.Such.Id"]);
            // Approved before unapproved, then by FID (a numeric ID is its own FID), then by ID.
            Assert.Equal(new[] { "42", "Save", "Cancel" }, french.GetStrings().Select(s => s.id.ToString()));
            // English text and English tooltip both act as aliases for ID 42. They show up among
            // the strings only when GetStrings is asked to include aliases.
            Assert.Equal("Ouvrir", french["Open file"].text);
            Assert.Equal("Ouvrir un fichier", french["Open a file"].text);
            Assert.Contains(french.GetStrings(true), s => s.id.ToString() == "Open file");
        }

        [Fact]
        public void Localize_KnownAliasAndUnknownIds_SavesMergedSharedCopies()
        {
            Write(_install, "en.json", Language(1, null, _enSave, _enCancel, "{ 'id': 7, 'text': '&Print' }"));
            Write(_install, "fr.json", Language(2, null, _frSave, "{ 'id': 7, 'text': '&Imprimer', 'verified': true }"));
            Write(_shared, "fr.json", Language(2, _version, _frSave));
            LocLanguage.Localize(false);
            LocLanguage english = LocLanguage.FindById(1);
            LocLanguage french = LocLanguage.FindById(2);

            LocalizationString save = french.Localize("Save");
            Assert.Equal("Enregistrer", save.text);
            Assert.Equal("Enregistrer le fichier", save.tooltip);
            // English Cancel has no tooltip, so the expected tooltip is the text itself.
            Assert.Equal("Cancel", english.Localize("Cancel").tooltip);

            // Another instance edits the shared copy just before strings are added here, so the
            // reload of its edit and the save of the new strings run at the same time.
            Write(_shared, "fr.json", Language(2, _version, "{ 'id': 'Save', 'text': 'Sauvegarder', 'verified': true }").Replace("'revision': 3", "'revision': 5"));
            // Gives the edit time to reach the disk before Localize adds the new strings below.
            Thread.Sleep(50);

            // A hidden alias asked for becomes a visible string in every language, without '&'.
            Assert.Equal("Imprimer", french.Localize("&Print").text);
            Assert.Equal("Print", english.GetStrings().Single(s => s.id.ToString() == "&Print").text);

            LocalizationString unknown = french.Localize("New.Id", "New text");
            Assert.Equal("New text", unknown.text);
            // An unknown ID is registered in every language with the default text given.
            Assert.Equal("New text", english["New.Id"].text);
            Assert.Equal("New text", french["New.Id"].text);

            // The save lands after its one-second delay, not after the mutex wait times out.
            Assert.True(WaitFor(() => Stored(_shared, "fr.json", "New.Id") != null && Stored(_shared, "en.json", "New.Id") != null, 3));
            Assert.Equal("Sauvegarder", Stored(_shared, "fr.json", "Save").text);
            Assert.Equal("Imprimer", Stored(_shared, "fr.json", "&Print").text);
            // The other instance's revision 5 plus one save by this instance gives the expected 6.
            // That shows the save merged the edit instead of overwriting it.
            Assert.Equal(6, LocLanguage.GetFromJson(Path.Combine(_shared, "fr.json")).revision);
            Assert.True(File.Exists(Path.Combine(_shared, "fr.json.bak")));
        }

        [Fact]
        public void ObbenixLocalizer_LocalizesInTheProductLanguage()
        {
            InstallEnglishAndFrench();
            LocLanguage.Localize(false);
            ObbenixLocalizer localizer = new ObbenixLocalizer();

            Assert.Equal("Enregistrer", localizer.Localize("Save"));
            Assert.Equal("Enregistrer le fichier", localizer.LocalizeWithTooltip("Save", null).tooltip);
            Assert.Equal("Enregistrer", localizer.LocalizeBy(-1, "Save", null).text);
            // An explicit language ID of 1 gives English, whereas -1 above falls back to the
            // product language.
            Assert.Equal("Save", localizer.LocalizeBy(1, "Save", null).text);
            Assert.Equal("Ouvrir", localizer["42"].text);
            Assert.Contains(localizer.Strings, s => s.id.ToString() == "Save");

            // An unknown language gives the default text and registers nothing.
            Assert.Equal("Default", localizer.LocalizeBy(9, "Not.Registered", "Default").text);
            Assert.Null(LocLanguage.EngLocLanguage["Not.Registered"]);
        }

        [Fact]
        public void Reload_SharedCopiesChangedByAnotherInstance_RefreshLanguageOnDisplay()
        {
            InstallEnglishAndFrench();
            LocLanguage.Localize(false);
            // Puts French on display, so only a French reload should raise Refreshed.
            TzLocalization.CurrentLanguage = new TzLocalization.Language() { languageID = 2 };
            int refreshes = 0;
            EventHandler onRefresh = (s, e) => Interlocked.Increment(ref refreshes);
            TzLocalization.Refreshed += onRefresh;
            try
            {
                // English is not on display: it is reloaded without a refresh.
                Write(_shared, "en.json", Language(1, _version, "{ 'id': 'Save', 'text': 'Store' }"));
                Assert.True(WaitFor(() => LocLanguage.EngLocLanguage["Save"].text == "Store"));
                // Leaves a wrongly raised refresh time to show up before checking that none came.
                Thread.Sleep(200);
                Assert.Equal(0, refreshes);

                // Both files changed within a second: each is reloaded into its own language.
                Write(_shared, "fr.json", Language(2, _version, "{ 'id': 'Save', 'text': 'Sauvegarder' }"));
                // Keeps the two writes 200 ms apart, well inside one second, so both changes
                // arrive together.
                Thread.Sleep(200);
                Write(_shared, "en.json", Language(1, _version, "{ 'id': 'Save', 'text': 'Keep' }"));
                Assert.True(WaitFor(() => refreshes > 0));
                Assert.Equal("Sauvegarder", LocLanguage.FindById(2)["Save"].text);
                Assert.True(WaitFor(() => LocLanguage.EngLocLanguage["Save"].text == "Keep", 3));
                // Exactly one refresh is expected, for French. The English reload adds none
                // because English is not on display.
                Assert.Equal(1, refreshes);
            }
            finally
            {
                // Refreshed is static and outlives this test instance, so the handler must be
                // removed.
                TzLocalization.Refreshed -= onRefresh;
            }
        }

        [Fact]
        public void LocalizingMode_WritesCopiesRegistersProgramStringsAndThrows()
        {
            InstallEnglishAndFrench();
            // An earlier run registered a new ID in the shared copy only.
            Write(_shared, "fr.json", Language(2, _version, _frSave, _frOpen, "{ 'id': 'Extra', 'text': 'Extra' }"));

            LocLanguage.Localize(true);

            // Localizing mode copies the shared-only ID back into both install copies. It also
            // writes shared en.json, which a normal load does not create.
            Assert.NotNull(Stored(_install, "fr.json", "Extra"));
            Assert.NotNull(Stored(_install, "en.json", "Extra"));
            Assert.NotNull(Stored(_shared, "en.json", "Save"));
            // LanguageTitle is a LOC_STRING field and Yes is a LocStrings field. Both are
            // registered only in localizing mode.
            Assert.NotNull(LocLanguage.EngLocLanguage["LanguageTitle"]);
            Assert.NotNull(LocLanguage.FindById(2)["Yes"]);

            // The delayed save writes the install copies too.
            LocLanguage.FindById(2).Localize("Later.Id");
            // In localizing mode the delayed save also writes the install copies, so the ID shows
            // up there too.
            Assert.True(WaitFor(() => Stored(_install, "en.json", "Later.Id") != null && Stored(_install, "fr.json", "Later.Id") != null));

            Write(_install, "broken.json", "{ not json");
            // The broken file that a normal load skips makes localizing mode throw instead.
            Assert.ThrowsAny<Exception>(() => LocLanguage.Localize(true));
        }

        [Fact]
        public void LocalizingMode_ClearsApprovalWhereTranslationEqualsEnglish()
        {
            InstallEnglishAndFrench(_frSave, "{ 'id': 'Cancel', 'text': 'Cancel', 'verified': true }");

            LocLanguage.Localize(true);

            // English strings end with no approval at all. French Save differs from English and
            // stays approved, and that approval is also saved to the shared copy. French Cancel
            // equals English Cancel, so its approval is cleared to null.
            Assert.Null(LocLanguage.EngLocLanguage["Save"].verified);
            Assert.True(LocLanguage.FindById(2)["Save"].verified);
            Assert.Null(LocLanguage.FindById(2)["Cancel"].verified);
            Assert.True(Stored(_shared, "fr.json", "Save").verified);
        }
    }
}
