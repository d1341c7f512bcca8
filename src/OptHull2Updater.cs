/*
 * Runs as a helper process started with four arguments (parent process id, the name of an exit
 * event, an architecture, and a mode of auto, manual or file) and installs a newer date-versioned
 * build after every related application has closed. In auto and manual modes it reads the latest
 * release from the GitHub API, picks the single installer asset for the architecture, downloads it
 * within size and time limits, and checks its SHA-256 and version resources. In file mode the user
 * picks a local installer instead. A machine-wide worker mutex keeps other helpers out while one
 * is running, and an install mutex plus process polling serializes the setup run itself. Setup
 * starts only after the parent has exited and has set its exit event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

static class OptHull2Updater
{
    const string Product = "OptHull2";
    const string RepositoryName = "OptHull2-Release";
    /// <summary>
    /// Download URLs in the release metadata must equal this prefix followed by the tag and asset
    /// name.
    /// </summary>
    const string Repository = "https://github.com/evlanor/" + RepositoryName;
    const string LatestRelease = "https://api.github.com/repos/evlanor/" + RepositoryName + "/releases/latest";
    /// <summary>
    /// Used under HKLM for the install path and under HKCU for the daily automatic-check marker.
    /// </summary>
    const string RegistryPath = @"SOFTWARE\FENTATOR\" + Product;
    /// <summary>
    /// Global names are visible across sessions.
    /// </summary>
    const string WorkerMutex = @"Global\FENTATOR.OptHull2.UpdateWorker";
    const string InstallMutex = @"Global\FENTATOR.OptHull2.UpdateInstall";
    /// <summary>
    /// Upper bound for a downloaded asset and for a locally selected installer.
    /// </summary>
    const int MaxAssetSize = 256 * 1024 * 1024;
    /// <summary>
    /// Upper bound for the release metadata JSON.
    /// </summary>
    const int MaxMetadataSize = 1024 * 1024;
    /// <summary>
    /// Process names polled before installing; setup waits while any of them is running.
    /// </summary>
    static readonly string[] Applications = { Product, "OptProp2", "OptDuct2", "OptRudder2" };

    /// <summary>
    /// Carries one candidate update. Digest is hex without the "sha256:" prefix, and Size is the
    /// exact byte count expected.
    /// </summary>
    sealed class Release
    {
        internal Version Version;
        internal string Notes;
        internal Uri Download;
        internal string Digest;
        internal int Size;
    }

    [STAThread]
    static void Main(string[] args)
    {
        // File mode also counts as manual, so its outcomes and errors are reported to the user.
        bool fileMode = args.Length == 4 && args[3] == "file";
        bool manual = args.Length == 4 && (args[3] == "manual" || fileMode);
        bool accepted = false;
        try
        {
            int processId;
            // Any malformed argument ends the helper silently, before any UI is created.
            if (args.Length != 4 || !int.TryParse(args[0], out processId) ||
                !args[1].StartsWith(@"Local\FENTATOR.OptHull2.UpdateExit.", StringComparison.Ordinal) ||
                (args[2] != "x64" && args[2] != "Arm64") || (args[3] != "auto" && args[3] != "manual" && args[3] != "file"))
            {
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // OpenExisting throws if the parent has not created the event, which ends in the catch
            // below.
            using (Process parent = Process.GetProcessById(processId))
            using (EventWaitHandle normalExit = EventWaitHandle.OpenExisting(args[1], EventWaitHandleRights.Synchronize))
            using (Mutex worker = CreateSharedMutex(WorkerMutex))
            {
                // A zero wait means a second helper quits at once instead of queuing.
                if (!TakeMutex(worker, 0))
                {
                    if (manual) Show(Text("이미 업데이트를 확인하거나 설치 대기 중입니다.", "An update check or installation is already pending."));
                    return;
                }
                try
                {
                    // Null unless both the setup uninstall entry and the application key hold an
                    // install path.
                    string directory = InstalledDirectory();
                    if (directory == null)
                    {
                        if (manual) Show(Text("Inno 설치판에서 업데이트를 확인할 수 있습니다.", "Update checks are available in the Inno installation."));
                        return;
                    }
                    string executable = Path.Combine(directory, Product + ".exe");
                    // The buffer is sized for long paths; pathLength is passed in as the capacity
                    // and comes back as the length written.
                    StringBuilder pathBuffer = new StringBuilder(32768);
                    int pathLength = pathBuffer.Capacity;
                    // Rejects a process id that does not belong to the installed executable.
                    if (!QueryFullProcessImageName(parent.Handle, 0, pathBuffer, ref pathLength) ||
                        !string.Equals(pathBuffer.ToString(), executable, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    // Automatic checks are rate-limited; manual and file modes skip the limit.
                    if (!manual && !ClaimAutomaticCheck()) return;
                    Version current = InstalledVersion(executable);
                    if (fileMode)
                    {
                        InstallFromFile(args[2], directory, current, parent, normalExit, ref accepted);
                        return;
                    }
                    // Forces TLS 1.2 for the GitHub connections.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    Release release = ReadLatestRelease(args[2], current);
                    if (release == null)
                    {
                        if (manual && !parent.HasExited) Show(Text("사용 가능한 새 버전이 없습니다.", "No newer version is available."));
                        return;
                    }
                    // No dialog is offered if the parent has already closed.
                    if (parent.HasExited || !Confirm(current, release, false)) return;
                    accepted = true;
                    // After confirmation, a parent that exited without setting the event stops the
                    // update.
                    if (parent.HasExited && !normalExit.WaitOne(0)) return;
                    DownloadAndInstall(release, args[2], directory, parent, normalExit);
                }
                finally { worker.ReleaseMutex(); }
            }
        }
        catch (Exception ex)
        {
            // In automatic mode, failures before the user accepts stay silent.
            if (manual || accepted)
                Show(Text("업데이트를 완료하지 못했습니다.", "The update could not be completed.") + Environment.NewLine + ex.Message);
        }
    }

    static string Text(string korean, string english)
    {
        // Korean when the UI culture is Korean, English for every other culture.
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ko" ? korean : english;
    }

    static void Show(string message)
    {
        MessageBox.Show(message, Product + " Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    static string InstalledDirectory()
    {
        // The 64-bit registry view reads the same keys whether this process is 32- or 64-bit.
        using (RegistryKey system = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey inno = system.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FENTATOR.OptHull2_is1"))
        using (RegistryKey app = system.OpenSubKey(RegistryPath))
        {
            string installPath = inno == null || app == null ? null : app.GetValue("InstallPath") as string;
            // Normalized with the trailing separator removed, so later comparisons and
            // Path.Combine see one form.
            return string.IsNullOrEmpty(installPath) ? null : Path.GetFullPath(installPath).TrimEnd(Path.DirectorySeparatorChar);
        }
    }

    static Version InstalledVersion(string executable)
    {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(executable);
        // Version fields are read as year.month.day.revision; a year outside 2000–2255 or a
        // revision over 99 is rejected.
        if (info.FileMajorPart < 2000 || info.FileMajorPart > 2255 || info.FilePrivatePart > 99)
            throw new InvalidDataException("Invalid " + Product + " build version.");
        // Built only as a check: a field set that is not a real date, such as month 13 or Feb 30,
        // throws ArgumentOutOfRangeException.
        new DateTime(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
        return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
    }

    static bool ClaimAutomaticCheck()
    {
        DateTime now = DateTime.Now;
        // Automatic checks run only from 08:00 to 15:59 local time.
        if (now.Hour < 8 || now.Hour >= 16) return false;
        string today = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath + @"\Update"))
        {
            // The day is claimed before any network access, so a failed automatic check is not
            // retried that day.
            if (key == null || object.Equals(key.GetValue("LastAutomaticQuery"), today)) return false;
            key.SetValue("LastAutomaticQuery", today, RegistryValueKind.String);
            return true;
        }
    }

    static Version ParseTag(string tag)
    {
        // "v2024.05.01-02" yields (2024,5,1,2), while "v2024.05.01" gives revision 0. The suffix
        // must be 01–99, so "-00" and "-100" fail.
        Match match = Regex.Match(tag ?? "", @"\Av([0-9]{4}\.[0-9]{2}\.[0-9]{2})(?:-(0[1-9]|[1-9][0-9]))?\z");
        DateTime date;
        if (!match.Success || !DateTime.TryParseExact(match.Groups[1].Value, "yyyy.MM.dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out date) || date.Year < 2000 || date.Year > 2255)
            throw new InvalidDataException("Invalid " + Product + " release version.");
        int revision = match.Groups[2].Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
        return new Version(date.Year, date.Month, date.Day, revision);
    }

    static string DisplayVersion(Version version)
    {
        // Inverse of ParseTag: (2024,5,1,0) prints "2024.05.01", and revision 2 appends "-02".
        return string.Format(CultureInfo.InvariantCulture, "{0:0000}.{1:00}.{2:00}", version.Major, version.Minor, version.Build) +
            (version.Revision == 0 ? "" : "-" + version.Revision.ToString("00", CultureInfo.InvariantCulture));
    }

    static HttpWebResponse Get(Uri uri, bool asset)
    {
        // One 15-second budget covers every hop, and each request's timeout is what remains of it.
        Stopwatch lifetime = Stopwatch.StartNew();
        for (int redirects = 0; redirects <= 3; redirects++)
        {
            int remaining = 15000 - (int)lifetime.ElapsedMilliseconds;
            if (remaining <= 0) throw new TimeoutException("GitHub did not respond in time.");
            string host = uri.IdnHost;
            // Metadata may come only from the API host with no redirects. Assets start at
            // github.com and may be redirected only to the two asset hosts.
            bool trusted = asset
                ? (redirects == 0 ? host == "github.com" :
                   host == "release-assets.githubusercontent.com" || host == "objects.githubusercontent.com")
                : host == "api.github.com" && redirects == 0;
            // Each hop must also use HTTPS on the default port with no credentials in the URL.
            if (!trusted || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.UserInfo.Length != 0)
                throw new InvalidDataException("Unexpected GitHub download address.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // Redirects are followed by hand so that every hop passes the host check above.
            request.AllowAutoRedirect = false;
            request.Timeout = remaining;
            request.ReadWriteTimeout = 10000;
            request.UserAgent = "FENTATOR-" + Product + "-Updater";
            request.Accept = asset ? "application/octet-stream" : "application/vnd.github+json";
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            if (response.StatusCode == HttpStatusCode.OK) return response;
            // Only asset requests may redirect, and only through a 3xx code with a Location
            // header. A relative Location resolves against the current URI.
            using (response)
            {
                int code = (int)response.StatusCode;
                string location = response.Headers[HttpResponseHeader.Location];
                if (!asset || (code != 301 && code != 302 && code != 303 && code != 307 && code != 308) || string.IsNullOrEmpty(location))
                    throw new IOException("Unexpected GitHub HTTP status " + code + ".");
                uri = new Uri(uri, location);
            }
        }
        // At most four requests are made: the first plus three redirects.
        throw new IOException("Too many GitHub redirects.");
    }

    static void CopyLimited(Stream input, Stream output, long limit, TimeSpan timeout)
    {
        Stopwatch lifetime = Stopwatch.StartNew();
        byte[] buffer = new byte[64 * 1024];
        long copied = 0;
        for (;;)
        {
            int read = input.Read(buffer, 0, buffer.Length);
            // Elapsed time is checked only after Read returns, so a stalled read is bounded by the
            // stream's own read timeout.
            if (lifetime.Elapsed > timeout) throw new TimeoutException("The transfer timed out.");
            if (read == 0) return;
            copied += read;
            // The limit is checked before writing. With limit 1000, reads totaling 1001 bytes
            // throw, and the last chunk is not written.
            if (copied > limit) throw new InvalidDataException("The data exceeded the expected size.");
            output.Write(buffer, 0, read);
        }
    }

    static Release ReadLatestRelease(string architecture, Version current)
    {
        string json;
        using (HttpWebResponse response = Get(new Uri(LatestRelease), false))
        using (Stream input = response.GetResponseStream())
        using (MemoryStream output = new MemoryStream())
        {
            CopyLimited(input, output, MaxMetadataSize, TimeSpan.FromSeconds(20));
            // The decoder throws on invalid UTF-8 instead of substituting characters.
            json = new UTF8Encoding(false, true).GetString(output.ToArray());
        }
        return ParseRelease(json, architecture, current);
    }

    static Release ParseRelease(string json, string architecture, Version current)
    {
        Dictionary<string, object> release = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        // A missing key throws KeyNotFoundException. Draft or prerelease returns null, which Main
        // reports as no newer version.
        if (!object.Equals(release["draft"], false) || !object.Equals(release["prerelease"], false)) return null;
        string tag = release["tag_name"] as string;
        Version version = ParseTag(tag);
        // A release with the same or an older version is not offered.
        if (version.CompareTo(current) <= 0) return null;
        string assetName = InstallerName(architecture);
        string expectedUrl = Repository + "/releases/download/" + tag + "/" + assetName;
        IList assets = release["assets"] as IList;
        if (assets == null) throw new InvalidDataException("Missing GitHub release assets.");
        Release result = null;
        foreach (object value in assets)
        {
            Dictionary<string, object> asset = value as Dictionary<string, object>;
            // Assets with other names are skipped. If none matches, the method returns null.
            if (asset == null || !object.Equals(asset["name"], assetName)) continue;
            string digest = asset["digest"] as string;
            // A second asset with the matching name throws, as does an asset that is not uploaded,
            // has a different URL, a malformed digest, or a size that is not a positive int within
            // the cap.
            if (result != null || !object.Equals(asset["state"], "uploaded") ||
                !object.Equals(asset["browser_download_url"], expectedUrl) ||
                !Regex.IsMatch(digest ?? "", @"\Asha256:[0-9a-fA-F]{64}\z") ||
                !(asset["size"] is int) || (int)asset["size"] <= 0 || (int)asset["size"] > MaxAssetSize)
                throw new InvalidDataException("Invalid OptHull2 installer metadata or missing SHA-256.");
            result = new Release
            {
                Version = version,
                Notes = release["body"] as string,
                Download = new Uri(expectedUrl),
                Digest = digest.Substring("sha256:".Length),
                Size = (int)asset["size"]
            };
        }
        return result;
    }

    static bool Confirm(Version current, Release release, bool local)
    {
        // Asks the user to install; local switches the texts between file mode and download mode.
        using (Form dialog = new Form())
        using (Label headline = new Label())
        using (TextBox notes = new TextBox())
        using (FlowLayoutPanel buttons = new FlowLayoutPanel())
        using (Button install = new Button())
        using (Button later = new Button())
        {
            dialog.Text = Product + " Update";
            dialog.StartPosition = FormStartPosition.CenterScreen;
            dialog.ClientSize = new Size(560, 350);
            dialog.MinimumSize = new Size(450, 290);
            headline.Dock = DockStyle.Top;
            headline.Height = 58;
            headline.Padding = new Padding(8, 6, 8, 2);
            headline.Text = string.Format(local
                ? Text("현재 {0} → 새 버전 {1}\r\nFENTATOR 프로그램이 모두 종료된 후 선택한 설치 파일로 설치합니다.", "Current {0} → New version {1}\r\nInstall from the selected file after the FENTATOR programs have closed.")
                : Text("현재 {0} → 새 버전 {1}\r\n설치 파일을 다운로드하고 FENTATOR 프로그램이 모두 종료된 후 설치합니다.", "Current {0} → New version {1}\r\nDownload now and install after the FENTATOR programs have closed."),
                DisplayVersion(current), DisplayVersion(release.Version));
            notes.Dock = DockStyle.Fill;
            notes.Multiline = true;
            notes.ReadOnly = true;
            notes.ScrollBars = ScrollBars.Vertical;
            notes.Text = string.IsNullOrWhiteSpace(release.Notes)
                ? Text("등록된 변경사항이 없습니다.", "No release notes were provided.")
                : Regex.Replace(release.Notes, @"\r\n?|\n", "\r\n").Replace("\0", "");
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 36;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            later.Text = Text("나중에", "Later");
            later.DialogResult = DialogResult.Cancel;
            install.Text = local ? Text("설치", "Install") : Text("다운로드 및 설치", "Download and install");
            install.AutoSize = true;
            install.DialogResult = DialogResult.Yes;
            // Right-to-left flow puts Later at the far right with Install to its left.
            buttons.Controls.Add(later);
            buttons.Controls.Add(install);
            // The fill control is added before the docked bars so it takes only the space they
            // leave.
            dialog.Controls.Add(notes);
            dialog.Controls.Add(buttons);
            dialog.Controls.Add(headline);
            dialog.CancelButton = later;
            // Enter and Escape both choose Later, and Later takes focus on show, so installing
            // needs an explicit click.
            dialog.AcceptButton = later;
            dialog.Shown += delegate { later.Focus(); };
            return dialog.ShowDialog() == DialogResult.Yes;
        }
    }

    /// <summary>
    /// Opens an existing mutex first. Otherwise it creates one that authenticated users may wait on
    /// and release, with full control for the current user. If creation is refused because another
    /// context made it first, it opens that mutex.
    /// </summary>
    static Mutex CreateSharedMutex(string name)
    {
        MutexSecurity security = new MutexSecurity();
        security.AddAccessRule(new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(WindowsIdentity.GetCurrent().User,
            MutexRights.FullControl, AccessControlType.Allow));
        try { return Mutex.OpenExisting(name, MutexRights.Modify | MutexRights.Synchronize); }
        catch (WaitHandleCannotBeOpenedException)
        {
            try
            {
                bool created;
                return new Mutex(false, name, out created, security);
            }
            catch (UnauthorizedAccessException)
            {
                return Mutex.OpenExisting(name, MutexRights.Modify | MutexRights.Synchronize);
            }
        }
    }

    static bool TakeMutex(Mutex mutex, int milliseconds)
    {
        // An abandoned mutex is acquired by this thread, so it counts as taken.
        try { return mutex.WaitOne(milliseconds); }
        catch (AbandonedMutexException) { return true; }
    }

    /// <summary>
    /// Each Process object is disposed right away; only the count matters.
    /// </summary>
    static bool AnyApplicationRunning()
    {
        foreach (string name in Applications)
        {
            Process[] matches = Process.GetProcessesByName(name);
            foreach (Process process in matches) process.Dispose();
            if (matches.Length != 0) return true;
        }
        return false;
    }

    static string InstallerName(string architecture)
    {
        // "Arm64" is spelled "ARM64" in asset names; "x64" is used as given.
        return "Setup" + Product + "-" + (architecture == "Arm64" ? "ARM64" : architecture) + ".exe";
    }

    static string NewStagedFile()
    {
        // A random name beside the updater's executable lets FileMode.CreateNew avoid collisions.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            Product + "Update-" + Guid.NewGuid().ToString("N") + ".exe");
    }

    static string Sha256(Stream file)
    {
        file.Position = 0;
        // Rewinds first. The result is uppercase hex without dashes, and callers compare it
        // case-insensitively.
        using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "");
    }

    static void InstallFromFile(string architecture, string directory, Version current, Process parent,
        EventWaitHandle normalExit, ref bool accepted)
    {
        string expectedName = InstallerName(architecture);
        string selectedFile;
        using (OpenFileDialog dialog = new OpenFileDialog())
        {
            dialog.Title = Text("업데이트 설치 파일 선택", "Select the update installer");
            dialog.Filter = string.Format(CultureInfo.InvariantCulture, "{0} ({1})|{1}|{2} (*.exe)|*.exe",
                Product, Path.GetFileNameWithoutExtension(expectedName) + "*.exe", Text("설치 파일", "Installers"));
            dialog.CheckFileExists = true;
            dialog.Multiselect = false;
            // Opens in the Downloads folder of the user profile.
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\Downloads";
            if (dialog.ShowDialog() != DialogResult.OK || parent.HasExited) return;
            selectedFile = dialog.FileName;
        }
        string staged = NewStagedFile();
        try
        {
            using (FileStream source = new FileStream(selectedFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Empty or oversized files are rejected before copying.
                if (source.Length <= 0 || source.Length > MaxAssetSize)
                    throw new InvalidDataException(Text("설치 파일이 아닙니다.", "This is not an installer."));
                // The installer is checked and run from this staged copy, which stays open for
                // reading only until setup finishes.
                using (FileStream destination = new FileStream(staged, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None)) CopyLimited(source, destination, MaxAssetSize, TimeSpan.FromMinutes(5));
            }
            using (FileStream file = new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Version selected;
                // A missing or unparseable version resource is reported with the selected path.
                try { selected = InstalledVersion(staged); }
                catch (InvalidDataException) { throw new InvalidDataException(
                    Text(Product + " 설치 파일이 아닙니다: ", "This is not an " + Product + " installer: ") + selectedFile); }
                // There is no expected metadata here, so VerifyPackage checks the file's version
                // against itself and in effect tests only product, company and description.
                Release release = new Release { Version = selected, Size = (int)file.Length };
                VerifyPackage(staged, release, architecture);
                if (selected.CompareTo(current) <= 0)
                {
                    Show(string.Format(Text(
                        "선택한 설치 파일({0})이 설치된 버전({1})보다 새 버전이 아닙니다.",
                        "The selected installer ({0}) is not newer than the installed version ({1})."),
                        DisplayVersion(selected), DisplayVersion(current)));
                    return;
                }
                // This digest is only displayed for the user to compare; nothing checks it.
                release.Digest = Sha256(file);
                release.Notes = Text("설치 파일: ", "Installer: ") + selectedFile + "\r\nSHA-256: " +
                    release.Digest.ToLowerInvariant() + "\r\n\r\n" + Text("배포처에서 알려준 SHA-256과 같은지 확인하세요.", "Check that this matches the SHA-256 published with the release.");
                if (parent.HasExited || !Confirm(current, release, true)) return;
                // From here on, failures are shown to the user.
                accepted = true;
                InstallWhenClosed(staged, release, directory, parent, normalExit);
            }
        }
        finally { try { File.Delete(staged); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    static void InstallWhenClosed(string file, Release release, string directory, Process parent, EventWaitHandle normalExit)
    {
        // Blocks with no timeout until the parent process ends.
        parent.WaitForExit();
        // A parent that exited without setting the event skips installation.
        if (!normalExit.WaitOne(0)) return;
        int code = WaitForIdleThenInstall(delegate
        {
            // Rechecked under the install mutex: if the registered directory changed or the
            // installed version is already at least this release, 0 is returned and treated as
            // success.
            string registeredDirectory = InstalledDirectory();
            if (!string.Equals(registeredDirectory, directory, StringComparison.OrdinalIgnoreCase) ||
                release.Version.CompareTo(InstalledVersion(Path.Combine(directory, Product + ".exe"))) <= 0) return 0;
            return Install(file, directory);
        });
        // 3010 is the restart code passed to setup on its command line.
        if (code == 3010)
        {
            Show(Text("설치가 완료되었습니다. 적용하려면 Windows를 다시 시작하세요.", "Installation is complete. Restart Windows to finish the update."));
        }
        else if (code != 0)
        {
            // Any other nonzero exit code becomes an error that Main shows, since the user had
            // accepted.
            throw new System.ComponentModel.Win32Exception(code, "Inno Setup exit code " + code + ".");
        }
    }

    static void DownloadAndInstall(Release release, string architecture, string directory, Process parent, EventWaitHandle normalExit)
    {
        string staged = NewStagedFile();
        try
        {
            using (HttpWebResponse response = Get(release.Download, true))
            using (Stream input = response.GetResponseStream())
            using (FileStream file = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The limit is the expected size, so a longer body throws here and a shorter one
                // is caught on the next line.
                CopyLimited(input, file, release.Size, TimeSpan.FromMinutes(5));
                if (file.Length != release.Size) throw new InvalidDataException("Incomplete installer download.");
            }
            using (FileStream file = new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Digest first, then product, company, description and version resources.
                VerifyDigest(file, release.Digest);
                VerifyPackage(staged, release, architecture);
                InstallWhenClosed(staged, release, directory, parent, normalExit);
            }
        }
        finally { try { File.Delete(staged); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    static int WaitForIdleThenInstall(Func<int> install)
    {
        using (Mutex installMutex = CreateSharedMutex(InstallMutex))
        {
            for (;;)
            {
                // Checks for running applications, takes the mutex without waiting, then checks
                // again while holding it. Until both checks pass, it polls every second with no
                // limit.
                if (!AnyApplicationRunning() && TakeMutex(installMutex, 0))
                {
                    try { if (!AnyApplicationRunning()) return install(); }
                    finally { installMutex.ReleaseMutex(); }
                }
                Thread.Sleep(1000);
            }
        }
    }

    static void VerifyDigest(Stream file, string expected)
    {
        if (!string.Equals(Sha256(file), expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(Text("설치파일의 SHA-256이 일치하지 않습니다.", "The installer SHA-256 does not match."));
    }

    static int Install(string file, string directory)
    {
        ProcessStartInfo start = new ProcessStartInfo(file,
            "/CADASUPDATE=1 /SILENT /SUPPRESSMSGBOXES /NORESTART /RESTARTEXITCODE=3010 /DIR=\"" + directory + "\"");
        start.UseShellExecute = true;
        // Requests elevation, which needs UseShellExecute. Declining the prompt makes
        // Process.Start throw.
        start.Verb = "runas";
        using (Process setup = Process.Start(start))
        {
            if (setup == null) throw new InvalidOperationException("Inno Setup did not start.");
            setup.WaitForExit();
            return setup.ExitCode;
        }
    }

    static void VerifyPackage(string path, Release release, string architecture)
    {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        string expectedArchitecture = architecture == "Arm64" ? "ARM64" : architecture;
        // Trailing whitespace is trimmed. Product, company and the description "<product> <arch>
        // Setup" must match exactly, and the version resource must equal the release version.
        if ((info.ProductName ?? "").TrimEnd() != Product ||
            (info.CompanyName ?? "").TrimEnd() != "FENTATOR" ||
            (info.FileDescription ?? "").TrimEnd() != Product + " " + expectedArchitecture + " Setup" ||
            InstalledVersion(path) != release.Version)
            throw new InvalidDataException(Text("설치 파일의 제품, 버전 또는 아키텍처(" + expectedArchitecture + ")가 맞지 않습니다.", "The installer does not match the release product, version or architecture (" + expectedArchitecture + ")."));
    }

    /// <summary>
    /// Flags value 0 requests the Win32 path format, which is compared with the install path in
    /// Main.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder path, ref int length);
}
