/*
 * Loads per-language string tables from JSON files, keeps each in memory keyed by string id, and
 * writes them back to a shared localization folder. Localize(bool) does this under a named
 * cross-process mutex. It reads every top-level JSON file in the install folder, orders the
 * languages by id, merges each with its shared-folder copy through Init and Load, rewrites the
 * shared copies, then watches the shared folder. English (id 1) is the master table: each key
 * added to English is copied into every other language, and other languages take hidden and
 * stringFID from the English entry. Lookups of unknown keys add them and schedule a delayed
 * background save, and watcher events queue changed files for a delayed background reload. Both
 * background tasks take the mutex before _syncRoot, and two ManualResetEvents act as pending
 * flags, so a call that finds its flag set starts no new task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxtaVik
{
    /// <summary>
    /// One language's string table. The static members hold all loaded languages and the loading,
    /// saving and watching that they share.
    /// </summary>
    public class LocLanguage
    {
        #region Const
        /// <summary>
        /// Id of the master language. FillDictionary throws for any other language while no English
        /// table is loaded, and ProcessItem copies hidden and stringFID from the English entry.
        /// </summary>
        private const int _englishID = 1;
        /// <summary>
        /// Milliseconds that the save task and the reload task wait before working, so a burst of
        /// lookups or file events is handled in one pass.
        /// </summary>
        private const int _delay = 1000;
        #endregion

        #region Static Fields
        /// <summary>
        /// Identifies the cross-process mutex taken around reading and writing localization files,
        /// by Localize, the save task and the reload task.
        /// </summary>
        static readonly Guid _mutexID = Guid.Parse("{3EE7E648-2E68-469A-A97D-29464C15DA57}");
        static FileSystemWatcher _watcher = null;

        static readonly object _syncRoot = new object();
        /// <summary>
        /// Paths of changed shared-folder files. HandleFileEvent fills it and the reload task
        /// drains it.
        /// </summary>
        static ConcurrentQueue<string> queue = new ConcurrentQueue<string>();
        /// <summary>
        /// Set while a reload task is pending or running. The task's finally resets it.
        /// </summary>
        static ManualResetEvent loadLocalizeEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set while a save task is pending or running. SaveLocLanguagesMethod's finally resets it.
        /// </summary>
        static ManualResetEvent saveLocalizeEvent = new ManualResetEvent(false);

        /// <summary>
        /// Evaluated once, when the type initializes, from whether the shared folder existed then.
        /// It gates the watcher and the default save permission.
        /// </summary>
        static bool _allowLocalization = Directory.Exists(TzTypesSettings.CommonLocalizationPath);
        /// <summary>
        /// Cleared when the watcher can't be set up or a reload fails. HandleFileEvent turns
        /// watcher events back on only while this is true.
        /// </summary>
        static bool _allowLoadLocalization = true;
        /// <summary>
        /// Cleared when a save fails, so later lookups stop scheduling saves until Localize sets it
        /// again.
        /// </summary>
        static bool _allowSaveLocalization = false;

        /// <summary>
        /// Localizing mode. It enables writes to the install and source-tree copies and clears
        /// approval on entries. It also rethrows errors and breaks into an attached debugger.
        /// </summary>
        static bool ALLOW_LOCALIZE = false;
        /// <summary>
        /// Holds a List ordered by id, which FindById relies on when it casts.
        /// </summary>
        public static IReadOnlyCollection<LocLanguage> Languages;

        /// <summary>
        /// Localize never clears this. An English language from an earlier call stays here until a
        /// new English file is read.
        /// </summary>
        public static LocLanguage EngLocLanguage;

        #endregion

        /// <summary>
        /// Set when the in-memory table differs from what was read. Localize then raises the
        /// version and writes the install and source copies, and ProcessEngString sets it on other
        /// languages when a new key arrives.
        /// </summary>
        private bool _existChanges;

        /// <summary>
        /// Returns the first language with the id, or null when none matches.
        /// </summary>
        public static LocLanguage FindById(int locLanguageID)
        {
            return (Languages as List<LocLanguage>).Find(l => l.id == locLanguageID);
        }

        /// <summary>
        /// Runs once, before first use of the type, and loads the languages without localizing
        /// mode.
        /// </summary>
        static LocLanguage()
        {
            Localize(false);
        }

        /// <summary>
        /// Rebuilds the whole language set. Calling it again replaces Languages and the watcher,
        /// and re-merges every table with the shared folder.
        /// </summary>
        public static void Localize(bool allow)
        {
            // Save permission: always in localizing mode, otherwise only when the shared folder
            // existed at startup.
            ALLOW_LOCALIZE = allow;
            if (ALLOW_LOCALIZE)
            {
                _allowSaveLocalization = true;
            }
            else
            {
                _allowSaveLocalization = _allowLocalization;
            }

            List<LocLanguage> langs = new List<LocLanguage>();
            // Points Languages at the list being built, so that after a failure before the
            // ordering below it holds the languages read so far.
            Languages = langs;
            
            // Stays empty if taking the mutex throws, and then the finally releases nothing.
            Guid mutexId = Guid.Empty;
            try
            {
                mutexId = TzUtils.SetMutexLock(_mutexID);
                TzFileUtils.BackupLocalization("11.2.2.1620");
                if (Directory.Exists(TzTypesSettings.LocalizationPath))
                {
                    // A file that yields null (missing, or unreadable outside localizing mode) is
                    // skipped.
                    foreach (var file in Directory.GetFiles(TzTypesSettings.LocalizationPath, "*.json", SearchOption.TopDirectoryOnly))
                    {
                        LocLanguage l = GetFromJson(file);
                        if (l != null)
                        {
                            if (l.id == _englishID)
                            {
                                if (ALLOW_LOCALIZE)
                                {
                                    _allowSaveLocalization = true;
                                }
                                EngLocLanguage = l;
                            }
                            // _filePath is the same file name under the shared folder. The file
                            // just read stays in _initFilePath, set by GetFromJson.
                            l._fileName = Path.GetFileName(file);
                            l._filePath = l.GetJsonPath(false);
                            if (ALLOW_LOCALIZE && System.Diagnostics.Debugger.IsAttached)
                            {
                                string projectPath = Environment.CurrentDirectory;
                                for (int i = 0; i < 3; i++)
                                {
                                    projectPath = Path.GetDirectoryName(projectPath);
                                }
                                projectPath = Path.Combine(projectPath, "IxtaVik");
                                l._projectFilePath = Path.Combine(projectPath, TzTypesSettings.localizationFilePrefix, l._fileName);
                            }

                            langs.Add(l);
                        }
                    }
                }
                // Ordering by id puts English (id 1) before languages with larger ids, so its
                // dictionary is filled before ProcessItem reads it for the others.
                Languages = langs.OrderBy(i => i.id).ToList();

                foreach (var item in Languages)
                {
                    // Init fills the dictionary from the install file and then merges the
                    // shared-folder copy through Load.
                    item.Init();
                }

                if (_allowSaveLocalization)
                {
                    foreach (var item in Languages)
                    {
                        if (item._existChanges)
                        {
                            item._existChanges = false;
                            Version lastVersion = new Version(TzUtils.GetFileVersion());
                            Version itemVersion = new Version(item.version);
                            if (lastVersion > itemVersion)
                            {
                                item.revision = 0;
                                item.version = lastVersion.ToString();
                            }
                            if (ALLOW_LOCALIZE)
                            {
                                SaveFile(item, item._initFilePath, false);
                                SaveFile(item, item._projectFilePath, false);
                            }
                        }
                        // The shared copy is rebuilt in a temp file and moved into place. An
                        // existing copy is kept as .bak only when its content differs, and an
                        // equal one is simply deleted.
                        if (ALLOW_LOCALIZE || File.Exists(item._filePath))
                        {
                            string tmp = TzTypesSettings.GetTempFileName(false);
                            try
                            {
                                SaveFile(item, tmp, false);
                                if (File.Exists(item._filePath))
                                {
                                    if (!TzUtils.FilesAreEqual(item._filePath, tmp))
                                    {
                                        string bak = item._filePath + ".bak";
                                        TzUtils.DeleteFile(bak);
                                        File.Move(item._filePath, bak);
                                    }
                                    else
                                    {
                                        TzUtils.DeleteFile(item._filePath);
                                    }
                                }
                                else
                                {
                                    string dir = Path.GetDirectoryName(item._filePath);
                                    if (!Directory.Exists(dir))
                                    {
                                        TzUtils.CreateDirectory(dir, true);
                                    }
                                }

                                File.Move(tmp, item._filePath);
                            }
                            finally
                            {
                                // After a successful move the temp file no longer exists. This
                                // deletion matters only when a step above failed.
                                TzUtils.DeleteFile(tmp, false);
                            }
                        }

                    }
                }

                // In localizing mode, the localizer's Localize method is handed to LOC_STRING and,
                // through DllHelper, to a method named by assembly, namespace, type and method
                // name.
                if (ALLOW_LOCALIZE)
                {
                    LOC_STRING.Localize();

                    ObbenixLocalizer localizer = new ObbenixLocalizer();
                    Func<string, string, string> localize = localizer.Localize;
                    DllHelper.Invoke("OBBENIX Common.dll", "Obbenix.Core.Common.Localization", "LocStrings", "Localize", new object[] { localize });
                }

            }
            catch (Exception ex)
            {
                // Outside localizing mode the error is only logged, and Languages keeps whatever
                // was read before it.
                TzTypesSettings.LogException("LocLanguage.CCtor", ex);
                if (ALLOW_LOCALIZE && System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
                if (ALLOW_LOCALIZE)
                {
                    throw ex;
                }
            }
            finally
            {
                if (mutexId != Guid.Empty)
                {
                    TzUtils.ReleaseMutexLock(_mutexID);
                }
            }

            try
            {
                if (_allowLocalization)
                {
                    _allowLoadLocalization = true;
                    // A later Localize call replaces the watcher, so the old one must stop raising
                    // events.
                    _watcher?.Dispose();
                    _watcher = new FileSystemWatcher();
                    _watcher.Path = TzTypesSettings.CommonLocalizationPath;
                    _watcher.Filter = "*.json";
                    _watcher.IncludeSubdirectories = false;
                    _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                    // The handlers read the _watcher field when they fire, so they always pass the
                    // watcher currently stored there.
                    _watcher.Changed += new FileSystemEventHandler((s, e) => { HandleFileEvent(_watcher, e.FullPath); });
                    _watcher.Created += new FileSystemEventHandler((s, e) => { HandleFileEvent(_watcher, e.FullPath); });
                    _watcher.Renamed += new RenamedEventHandler((s, e) => { HandleFileEvent(_watcher, e.FullPath); });
                    _watcher.EnableRaisingEvents = true;
                }
            }
            catch (Exception ex)
            {
                // A watcher failure turns auto-reload off. Outside localizing mode the partly
                // built watcher is disposed and left null.
                _allowLoadLocalization = false;
                TzTypesSettings.LogException("LocLanguage.CCtor.FileSystemWatcher", ex);
                if (ALLOW_LOCALIZE)
                {
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                    throw ex;
                }
                if (_watcher != null)
                {
                    _watcher.Dispose();
                    _watcher = null;
                }
            }

        }

        public int id { get; set; }
        public string name { get; set; }
        public int revision { get; set; }
        /// <summary>
        /// Starts as the running file version. Load compares the shared file's version against it.
        /// </summary>
        public string version { get; set; } = TzUtils.GetFileVersion();
        public LocString[] strings { get; set; }

        /// <summary>
        /// True until Init has filled the dictionary from the install file. While true,
        /// ProcessEngString and ProcessItem don't mark changes.
        /// </summary>
        private bool init = true;
        /// <summary>
        /// UTC write time of the file last read or written. Load and HandleFileEvent skip a file
        /// whose time equals it, which filters out events from this process's own writes.
        /// </summary>
        private DateTime _modifyTime = DateTime.MinValue;
        /// <summary>
        /// Keyed by stringID. It also holds hidden alias entries keyed by English text and tooltip,
        /// which FillDictionary and ProcessItem add.
        /// </summary>
        private ConcurrentDictionary<string, LocString> _dictionary = new ConcurrentDictionary<string, LocString>();

        public LocLanguage()
        {
        }

        /// <summary>
        /// Derives the shared-folder path from the file name.
        /// </summary>
        private LocLanguage(int id, string name, string fileName)
        {
            this.id = id;
            this.name = name;
            this._fileName = fileName;
            this._filePath = this.GetJsonPath(false);
        }

        /// <summary>
        /// Returns null for an unknown key without adding it, unlike Localize.
        /// </summary>
        public LocString this[string index]
        {
            get { return _dictionary.ContainsKey(index) ? _dictionary[index] : null; }
        }
        /// <summary>
        /// Hidden entries are left out unless full is set. Distinct uses reference equality,
        /// because LocString doesn't override object.Equals, so one object stored under two keys is
        /// listed once. Entries with verified false sort after true and null, then by stringFID,
        /// then by stringID as text.
        /// </summary>
        public LocString[] GetStrings(bool full = false)
        {
            return _dictionary.Values.Where(s => full || !s.hidden).Distinct().OrderBy(i => i.verified == false).ThenBy(i => i.stringFID).ThenBy(i => i.stringID).ToArray();
        }
        /// <summary>
        /// Returns a known entry's text, and its tooltip or its text when the tooltip is null. An
        /// unknown key is added to English with defaultText (or stringId when null) and unverified,
        /// and defaultText is returned for both. Both a reveal and an addition schedule a save.
        /// </summary>
        public LocalizationString Localize(string stringId, string defaultText = null)
        {
            bool allowSaveLocalization = false;
            try
            {
                lock (_syncRoot)
                {
                    if (defaultText == null)
                    {
                        defaultText = stringId;
                    }
                    if (_dictionary.ContainsKey(stringId))
                    {
                        LocString item = _dictionary[stringId];
                        // A hidden entry is revealed in every language, marked as having no
                        // numeric id, and has each '&' removed. Example: "&Open" becomes "Open".
                        // For this language, item is the same object, so the returned text is
                        // already stripped.
                        if (item.hidden)
                        {
                            foreach (var ll in Languages)
                            {
                                LocString ls = ll._dictionary[stringId];
                                ls.hidden = false;
                                ls.stringFID = int.MaxValue;
                                ls.text = ls.text.Replace("&", string.Empty);
                                ll._existChanges = true;
                                allowSaveLocalization = true;
                            }
                        }
                        return new LocalizationString(item.text, item.tooltip == null ? item.text : item.tooltip);
                    }
                    var temp = new LocString()
                    {
                        id = stringId,
                        text = defaultText,
                        tooltip = null,
                        verified = false
                    };
                    // ProcessEngString also copies the new key into every other language, so later
                    // lookups in any language find it.
                    EngLocLanguage.ProcessEngString(temp, true);
                    allowSaveLocalization = true;
                    return new LocalizationString(defaultText, defaultText);
                }
            }
            finally
            {
                // The finally runs after the lock is released, so the save is scheduled outside
                // _syncRoot. The save task takes that lock itself.
                if (allowSaveLocalization && _allowSaveLocalization)
                {
                    SaveLocLanguages();
                }
            }
        }

        private string _fileName;
        /// <summary>
        /// Shared-folder copy, the file that is watched, saved and reloaded.
        /// </summary>
        private string _filePath;
        /// <summary>
        /// Null unless Localize ran in localizing mode under a debugger.
        /// </summary>
        private string _projectFilePath;
        /// <summary>
        /// Install-folder file this language was read from.
        /// </summary>
        private string _initFilePath;

        /// <summary>
        /// True selects the install folder and false the shared folder. Both callers pass false.
        /// </summary>
        private string GetJsonPath(bool init = true)
        {
            return Path.Combine(init ? TzTypesSettings.LocalizationPath : TzTypesSettings.CommonLocalizationPath, _fileName);
        }

        /// <summary>
        /// Loads the install strings with init still true, so they don't count as changes. It then
        /// clears the flags and merges the shared copy with Load(true), which ignores a matching
        /// write time.
        /// </summary>
        private void Init()
        {
            FillDictionary(strings);
            init = false;
            this._existChanges = false;
            this.Load(true);
        }
        /// <summary>
        /// Returns null for a missing file. The file is copied to a temp file and read from there
        /// as UTF-8. The path and the original's UTC write time are recorded on the result, and
        /// outside localizing mode any failure is logged and gives null.
        /// </summary>
        public static LocLanguage GetFromJson(string jsonPath)
        {
            if (!File.Exists(jsonPath))
            {
                return null;
            }
            FileInfo jsonInfo = new FileInfo(jsonPath);
            LocLanguage result = null;
            try
            {
                string tmp = TzTypesSettings.GetTempFileName(false);
                File.Copy(jsonPath, tmp);
                string content = File.ReadAllText(tmp, Encoding.UTF8);
                TzUtils.DeleteFile(tmp, false);
                result = new ObbenixObjectSerializer().Deserialize(content, typeof(LocLanguage)) as LocLanguage;
                result._initFilePath = jsonPath;
                result._modifyTime = jsonInfo.LastWriteTimeUtc;
            }
            catch (Exception ex)
            {
                TzTypesSettings.LogException("LocLanguage.GetFromJson", ex);
                TzTypesSettings.LogMessage("LocLanguage.GetFromJson", "Path: " + jsonPath);
                if (ALLOW_LOCALIZE)
                {
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                    throw ex;
                }
            }
            return result;
        }
        private static string GetContent(LocLanguage language)
        {
            return new ObbenixObjectSerializer().Serialize(language);
        }

        /// <summary>
        /// Merges the shared-folder copy into this table and reports whether the visible strings
        /// changed, also storing that in _existChanges. A different language id in the file throws,
        /// and the catch turns that into false. Outside init, an unchanged write time returns false
        /// at once.
        /// </summary>
        private bool Load(bool init = false)
        {
            bool result = false;
            try
            {
                LocLanguage language = GetFromJson(_filePath);
                if (language == null)
                {
                    return false;
                }
                if (language.id != this.id)
                {
                    if (ALLOW_LOCALIZE && System.Diagnostics.Debugger.IsAttached)
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                    throw new Exception("Invalid localization language");
                }
                if (!init && language._modifyTime == this._modifyTime)
                {
                    return false;
                }
                // Ids of entries whose verified is set, in memory or in the file. The list keeps
                // file entries with one of those ids and verified null or true, dropping entries
                // marked false.
                var verifySet = new HashSet<string>();
                this.GetStrings().Where(s => s.verified != null).ToList().ForEach(s => verifySet.Add(s.stringID));
                var backupVerifySet = new HashSet<string>();
                language.strings.Where(s => s.verified != null).ToList().ForEach(s => backupVerifySet.Add(s.stringID));
                var list = language
                    .strings
                    .Where(s => (verifySet.Contains(s.stringID) || backupVerifySet.Contains(s.stringID)) && (s.verified == null || s.verified.Value))
                    .ToArray();

                // A file with no version counts as 0.0, which is older than any real version, so
                // only the filtered list is merged.
                Version fileVer = new Version();
                if (!string.IsNullOrEmpty(language.version))
                {
                    fileVer = new Version(language.version);
                }
                Version version = new Version(this.version);
                // A file at least as new as this table replaces it wholesale. The result is
                // whether the visible strings, serialized before and after, differ, whatever the
                // version difference. Example: a newer file with identical strings gives false.
                if (fileVer >= version)
                {
                    result = fileVer > version;
                    string oldJson = new ObbenixObjectSerializer().Serialize(this.GetStrings());

                    this.version = language.version;
                    this.revision = language.revision;
                    this._modifyTime = language._modifyTime;
                    FillDictionary(language.strings);
                    list = null;

                    string newJson = new ObbenixObjectSerializer().Serialize(this.GetStrings());
                    if (oldJson == newJson)
                    {
                        result = false;
                    }
                    else if (!result)
                    {
                        result = true;
                    }
                }
                else if (list != null && list.Length > 0)
                {
                    result = true;
                    FillDictionary(list);
                }
                this._existChanges = result;
                return result;
            }
            catch (Exception ex)
            {
                if (ALLOW_LOCALIZE && System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
                TzTypesSettings.LogException("LocLanguage.Load", ex);
                return false;
            }
        }
        /// <summary>
        /// Copies each entry, never storing the caller's objects. English entries go through
        /// ProcessEngString and also get hidden aliases, and other languages go through
        /// ProcessItem.
        /// </summary>
        private void FillDictionary(LocString[] strings)
        {
            if (id != _englishID && EngLocLanguage == null)
            {
                if (ALLOW_LOCALIZE && System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
                throw new Exception("English loc language not exist");
            }
            foreach (var item in strings)
            {
                var temp = item.Copy();
                if (id == _englishID)
                {
                    ProcessEngString(temp);
                    // Example: English entry id "42", text "Save", tooltip "Save file".
                    // ProcessEngString parsed stringFID to 42, so hidden aliases keyed "Save" and
                    // "Save file" are added with stringFID int.MaxValue. Existing keys are not
                    // overwritten, and the tooltip alias is skipped when it equals the text.
                    if (temp.stringFID > 0 && temp.stringFID < int.MaxValue && !string.IsNullOrEmpty(temp.text) && !_dictionary.ContainsKey(temp.text))
                    {
                        LocString lsNew = temp.Copy();
                        lsNew.id = temp.text;
                        lsNew.text = temp.text;
                        lsNew.tooltip = null;
                        lsNew.hidden = true;
                        lsNew.stringFID = int.MaxValue;
                        ProcessEngString(lsNew);
                    }
                    if (temp.stringFID > 0 && temp.stringFID < int.MaxValue && !string.IsNullOrEmpty(temp.tooltip) && !_dictionary.ContainsKey(temp.tooltip) && temp.text != temp.tooltip)
                    {
                        LocString lsNew = temp.Copy();
                        lsNew.id = temp.tooltip;
                        lsNew.text = temp.tooltip;
                        lsNew.tooltip = null;
                        lsNew.hidden = true;
                        lsNew.stringFID = int.MaxValue;
                        ProcessEngString(lsNew);
                    }
                }
                else
                {
                    ProcessItem(temp);
                }
            }
            if (ALLOW_LOCALIZE)
            {
                // In localizing mode, approval is cleared on every English entry and on any
                // translation whose text equals the English text, so those entries return to
                // review. The check is equality: a translation that differs from English keeps
                // its approval.
                this._dictionary.Values.Where(item => item.verified != null && item.verified.Value).ToList().ForEach(item =>
                {
                    if (id == _englishID || EngLocLanguage._dictionary[item.stringID].text == item.text)
                    {
                        item.verified = null;
                    }
                });
            }
        }
        /// <summary>
        /// Stores the entry in the English table and propagates its key. Outside init, a change is
        /// marked when the key is new or the stored entry differs by Equals. A replacement stores
        /// item itself, while a new key stores a copy.
        /// </summary>
        private void ProcessEngString(LocString item, bool fromLocalize = false)
        {
            string str = item.stringID;
            // int.MaxValue means "no numeric id". A numeric stringID such as "42" becomes the
            // stringFID, while a non-numeric one leaves the value unchanged.
            if (item.stringFID == int.MaxValue)
            {
                int temp = item.stringFID;
                if (int.TryParse(str, out temp))
                {
                    item.stringFID = temp;
                }
            }
            bool newSys = false;
            if (this._dictionary.ContainsKey(str))
            {
                LocString ls = this._dictionary[str];
                if (!init && !ls.Equals(item))
                {
                    this._existChanges = true;
                }
                this._dictionary[str] = item;
            }
            else
            {
                if (this._dictionary.TryAdd(str, item.Copy()) && !init)
                {
                    this._existChanges = true;
                    newSys = true;
                }
            }
            // Each non-English language missing the key gets a copy. It is marked changed only
            // when the key was new to English after init and the entry is visible.
            foreach (var ll in Languages.Where(l => l.id != _englishID))
            {
                if (!ll._dictionary.ContainsKey(str))
                {
                    ll._dictionary.TryAdd(str, item.Copy());
                    if (newSys && !item.hidden)
                    {
                        ll._existChanges = true;
                    }
                }
            }

        }
        /// <summary>
        /// Stores a translated entry. A key missing from this language is first added to English,
        /// and that also copies it into this language through ProcessEngString's loop over
        /// Languages, so the lookup below finds it.
        /// </summary>
        private void ProcessItem(LocString item)
        {
            string str = item.stringID;
            if (item.stringFID == int.MaxValue)
            {
                int temp = item.stringFID;
                if (int.TryParse(str, out temp))
                {
                    item.stringFID = temp;
                }
            }
            if (!this._dictionary.ContainsKey(str))
            {
                EngLocLanguage.ProcessEngString(item.Copy());
            }
            LocString ls = this._dictionary[str];
            if (!init && !ls.Equals(item))
            {
                this._existChanges = true;
            }
            this._dictionary[str] = item;
            LocString lse = EngLocLanguage._dictionary[str];

            // Visibility and numeric id always come from the English entry, whatever the
            // translated file says.
            item.hidden = lse.hidden;
            item.stringFID = lse.stringFID;

            if (lse == null)
            {
                if (ALLOW_LOCALIZE && System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
                throw new Exception("English stringID not found: " + str);
            }
            // Adds hidden aliases keyed by the English text and tooltip that hold this language's
            // text and tooltip. Example: English "42" text "Save" and German "42" text "Speichern"
            // give German key "Save" with text "Speichern", taking the stringFID of the English
            // "Save" entry and the item's verified.
            if (item.stringFID > 0 && item.stringFID < int.MaxValue && !string.IsNullOrEmpty(lse.text))
            {
                LocString lseNew = EngLocLanguage._dictionary[lse.text];
                LocString lsNew = lse.Copy();
                lsNew.id = lse.text;
                lsNew.text = item.text;
                lsNew.tooltip = null;
                lsNew.hidden = true;
                lsNew.stringFID = lseNew.stringFID;
                lsNew.verified = item.verified;
                this._dictionary[lse.text] = lsNew;
            }
            if (item.stringFID > 0 && item.stringFID < int.MaxValue && !string.IsNullOrEmpty(lse.tooltip) && lse.text != lse.tooltip)
            {
                LocString lseNew = EngLocLanguage._dictionary[lse.tooltip];
                LocString lsNew = lse.Copy();
                lsNew.id = lse.tooltip;
                lsNew.text = item.tooltip;
                lsNew.tooltip = null;
                lsNew.hidden = true;
                lsNew.stringFID = lseNew.stringFID;
                lsNew.verified = item.verified;
                this._dictionary[lse.tooltip] = lsNew;
            }
        }

        /// <summary>
        /// Returns without doing anything while saving is off or a save is pending. Otherwise it
        /// sets the flag and starts the delayed save task.
        /// </summary>
        private static void SaveLocLanguages()
        {
            if (!_allowSaveLocalization || saveLocalizeEvent.WaitOne(0, false))
            {
                return;
            }
            saveLocalizeEvent.Set();

            Task.Factory.StartNew(async () =>
            {
                await SaveLocLanguagesMethod();
            });
        }
        /// <summary>
        /// After the delay, saves every language under the mutex and _syncRoot. The first language
        /// that can't be saved turns autosave off and ends the pass, and the pending flag is
        /// cleared in the finally.
        /// </summary>
        private static async Task SaveLocLanguagesMethod()
        {
            try
            {
                await Task.Delay(_delay);
                Guid mutexId = Guid.Empty;
                try
                {
                    mutexId = TzUtils.SetMutexLock(_mutexID);
                    lock (_syncRoot)
                    {
                        foreach (var item in Languages)
                        {
                            bool res = false;
                            int retryCount = 0;
                            // Two attempts at most: retryCount 1 and 2 run Save, sleeping 100 and
                            // then 200 ms after failures, and 3 ends the loop.
                            while (++retryCount < 3)
                            {
                                if (item.Save())
                                {
                                    res = true;
                                    break;
                                }
                                else
                                {
                                    Thread.Sleep(100 * retryCount);
                                }
                            }
                            if (!res)
                            {
                                TzTypesSettings.LogMessage("LocLanguage.SaveLocLanguagesMethod", "Can't save locLanguage " + item.name + ". Auto save is off");
                                _allowSaveLocalization = false;
                                return;
                            }
                        }
                    }
                }
                finally
                {
                    if (mutexId != Guid.Empty)
                    {
                        TzUtils.ReleaseMutexLock(mutexId);
                    }
                }
            }
            catch (Exception ex)
            {
                _allowSaveLocalization = false;
                TzTypesSettings.LogMessage("LocLanguage.SaveLocLanguagesMethod", "Save locLanguage exception '" + ex.Message + "'. Auto save is off");
                TzTypesSettings.LogException("LocLanguage.SaveLocLanguagesMethod", ex);
                if (ALLOW_LOCALIZE)
                {
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                    throw ex;
                }
            }
            finally
            {
                saveLocalizeEvent.Reset();
            }
        }
        /// <summary>
        /// Writes the shared copy. A missing shared folder is created only while saving is allowed.
        /// Revision rises on each write, and in localizing mode the source and install copies are
        /// written too. Errors give false, which the caller retries.
        /// </summary>
        private bool Save()
        {
            string tmp = TzTypesSettings.GetTempFileName(false);
            try
            {
                if (!Directory.Exists(TzTypesSettings.CommonLocalizationPath))
                {
                    if (!_allowSaveLocalization)
                    {
                        return false;
                    }
                    TzUtils.CreateDirectory(TzTypesSettings.CommonLocalizationPath, true);
                }
                // When Load merged changes from the shared file, a temp file written from the
                // merged table is compared with that file. If they are equal the file is current
                // and nothing is written, and revision is not raised.
                if (File.Exists(this._filePath) && Load())
                {
                    SaveFile(this, tmp, false);
                    if (TzUtils.FilesAreEqual(_filePath, tmp))
                    {
                        return true;
                    }
                    TzUtils.DeleteFile(tmp);
                }
                this.revision++;
                SaveFile(this, this._filePath, false);
                if (ALLOW_LOCALIZE)
                {
                    SaveFile(this, this._projectFilePath, false);
                    SaveFile(this, this._initFilePath, false);
                }
                return true;
            }
            catch (Exception ex)
            {
                TzTypesSettings.LogException("LocLanguage.Save", ex);

                if (ALLOW_LOCALIZE && System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
                return false;
            }
            finally
            {
                TzUtils.DeleteFile(tmp, false);
            }
        }

        /// <summary>
        /// Keeps the previous file as .bak, replacing an older .bak, or creates the folder. It
        /// writes a fresh object with the running file version rather than the table's own version,
        /// and the visible strings unless full is set.
        /// </summary>
        private static bool SaveFile(LocLanguage locLanguage, string path, bool full = false)
        {
            // The source-tree path is set only under the debugger. Without one there is no such
            // copy to write.
            if (path == null)
            {
                return false;
            }
            try
            {
                if (File.Exists(path))
                {
                    string destinationBak = path + ".bak";
                    TzUtils.DeleteFile(destinationBak);
                    File.Move(path, destinationBak);
                    TzUtils.DeleteFile(path);
                }
                else
                {
                    string dir = Path.GetDirectoryName(path);
                    if (!Directory.Exists(dir))
                    {
                        TzUtils.CreateDirectory(dir, true);
                    }
                }

                var temp = new LocLanguage()
                {
                    id = locLanguage.id,
                    name = locLanguage.name,
                    version = TzUtils.GetFileVersion(),
                    strings = locLanguage.GetStrings(full),
                    revision = locLanguage.revision
                };
                string content = GetContent(temp);

                File.WriteAllText(path, content, Encoding.UTF8);
                FileInfo jsonInfo = new FileInfo(path);
                // Recording the new write time makes HandleFileEvent and Load skip the event
                // caused by this write.
                locLanguage._modifyTime = temp._modifyTime = jsonInfo.LastWriteTimeUtc;

                return true;
            }
            catch (Exception ex)
            {
                TzTypesSettings.LogException("SaveFile", ex);
                if (ALLOW_LOCALIZE)
                {
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                    throw ex;
                }
                return false;
            }
        }

        /// <summary>
        /// Runs for watcher events. Events from the watcher stop until the finally, which turns
        /// them back on only while auto-reload is allowed.
        /// </summary>
        private static void HandleFileEvent(FileSystemWatcher sender, string filePath)
        {
            try
            {
                sender.EnableRaisingEvents = false;
                FileInfo jsonInfo = new FileInfo(filePath);
                LocLanguage ll = Languages.Where(l => l._filePath == filePath).FirstOrDefault();
                // Paths of no loaded language, and files whose write time matches the last read or
                // write, are ignored.
                if (ll == null || ll._modifyTime == jsonInfo.LastWriteTimeUtc)
                {
                    return;
                }
                queue.Enqueue(filePath);
                // When a reload task is already pending, that task drains the queue, so this path
                // needs no new task.
                if (loadLocalizeEvent.WaitOne(0, false))
                {
                    return;
                }
                loadLocalizeEvent.Set();

                Task.Factory.StartNew(async () =>
                {
                    await Task.Delay(_delay);
                    bool changed = false;
                    try
                    {
                        while (queue.Count > 0)
                        {
                            string str;
                            if (queue.TryDequeue(out str))
                            {
                                Guid mutexId = Guid.Empty;
                                try
                                {
                                    Thread.Sleep(100);
                                    // The mutex is taken before _syncRoot, in the same order as
                                    // the save, so that neither holds one while it waits for the
                                    // other.
                                    mutexId = TzUtils.SetMutexLock(_mutexID);
                                    lock (_syncRoot)
                                    {
                                        // Each queued path is reloaded into its own language, not
                                        // into the one whose event started this task.
                                        LocLanguage queued = Languages.Where(l => l._filePath == str).FirstOrDefault();
                                        if (queued != null && queued.Load())
                                        {
                                            // Only a change to the current language triggers a
                                            // refresh, and with no current language none happens.
                                            if (queued.id == TzLocalization.CurrentLanguage?.languageID)
                                            {
                                                changed = true;
                                            }
                                        }
                                    }
                                }
                                finally
                                {
                                    if (mutexId != Guid.Empty)
                                    {
                                        TzUtils.ReleaseMutexLock(mutexId);
                                    }
                                }
                            }
                        }
                        if (changed)
                        {
                            TzLocalization.Refresh();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure turns auto-reload off, so the watcher stays disabled after
                        // this event.
                        _allowLoadLocalization = false;
                        TzTypesSettings.LogMessage("LocLanguage.HandleFileEvent", "Exception '" + ex.Message + "'. Auto load is off");
                        TzTypesSettings.LogException("LocLanguage.HandleFileEvent", ex);
                        if (ALLOW_LOCALIZE)
                        {
                            if (System.Diagnostics.Debugger.IsAttached)
                            {
                                System.Diagnostics.Debugger.Break();
                            }
                            throw ex;
                        }
                    }
                    finally
                    {
                        loadLocalizeEvent.Reset();
                    }
                });
            }
            catch (Exception ex)
            {
                TzTypesSettings.LogException("LocLanguage.HandleFileEvent", ex);
                if (ALLOW_LOCALIZE)
                {
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        System.Diagnostics.Debugger.Break();
                    }
                    throw ex;
                }
            }
            finally
            {
                sender.EnableRaisingEvents = _allowLoadLocalization;
            }
        }

    }

    public class LocString
    {
        /// <summary>
        /// Any object: stringID is its ToString, so a null id makes stringID throw.
        /// </summary>
        public object id { get; set; }
        public string text { get; set; }
        public string tooltip { get; set; }
        public bool? verified { get; set; }
        /// <summary>
        /// Set on alias entries and on keys only known by their text. GetStrings leaves them out
        /// unless full is set.
        /// </summary>
        internal bool hidden { get; set; }
        /// <summary>
        /// Numeric id parsed from stringID. int.MaxValue, the default, means none, and entries with
        /// that value get no text or tooltip aliases.
        /// </summary>
        internal int stringFID { get; set; } = int.MaxValue;

        public LocString()
        {
        }
        public LocString Copy()
        {
            return new LocString() { id = this.id, text = this.text, tooltip = this.tooltip, stringFID = this.stringFID, verified = this.verified, hidden = this.hidden };
        }
        /// <summary>
        /// Compares stringID, text, tooltip and verified, but not hidden or stringFID. It is an
        /// overload, not an override of object.Equals, so Distinct and dictionaries don't use it.
        /// </summary>
        public bool Equals(LocString item)
        {
            return this.stringID == item.stringID && this.text == item.text && this.tooltip == item.tooltip && this.verified == item.verified;
        }
        public override string ToString()
        {
            return string.Format("id: '{0}' text: '{1}'", id, text);
        }
        internal string stringID
        {
            get
            {
                return id.ToString();
            }
        }
    }

    /// <summary>
    /// Resolves its language by id on every access, so it follows whatever the latest Localize call
    /// loaded.
    /// </summary>
    public class ObbenixLocalizer
    {
        public LocString this[string index]
        {
            get { return LocLanguage == null ? null : LocLanguage[index]; }
        }
        /// <summary>
        /// Defaults to the product language id from settings.
        /// </summary>
        public int LocLanguageID { get; set; } = TzTypesSettings.ProductLanguageFID;
        public LocLanguage LocLanguage
        {
            get { return IxtaVik.LocLanguage.FindById(LocLanguageID); }
        }
        public LocString[] Strings
        {
            get { return LocLanguage == null ? new LocString[] { } : LocLanguage.GetStrings(); }
        }
        public string Localize(string id, string defaultText = null)
        {
            // Returns only the text and drops the tooltip.
            return LocalizeBy(LocLanguageID, id, defaultText).text;
        }
        public LocalizationString LocalizeWithTooltip(string id, string defaultText)
        {
            return LocalizeBy(LocLanguageID, id, defaultText);
        }
        /// <summary>
        /// An id of -1 selects this localizer's own language. An unknown language returns
        /// defaultText (or id) for both fields without adding anything. Otherwise
        /// LocLanguage.Localize may add the key and schedule a save.
        /// </summary>
        public LocalizationString LocalizeBy(int locLanguageID, string id, string defaultText)
        {
            if (defaultText == null)
            {
                defaultText = id;
            }
            LocLanguage locLanguage = locLanguageID == -1 ? IxtaVik.LocLanguage.FindById(LocLanguageID) : IxtaVik.LocLanguage.FindById(locLanguageID);
            if (locLanguage == null)
            {
                return new LocalizationString(defaultText, defaultText);
            }
            return locLanguage.Localize(id, defaultText);
        }

    }
}
