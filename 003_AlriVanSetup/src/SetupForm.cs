/*
 * A Windows Forms installer that lets the user pick a folder, then downloads, verifies and
 * installs the program there, or updates a signed installation already in that folder. A click on
 * Install goes to InstallAsync, which checks the path and locks the inputs. It then calls
 * DownloadAndInstallAsync, which checks the target, asks the server for a release and extracts the
 * package on the thread pool. A fresh install goes through InstallVerifiedPackage and an existing
 * one through UpdateVerifiedPackage. After success, a Start menu shortcut and a URL protocol are
 * registered. The shared _installation field is non-null only while a run is active, and
 * FormClosing uses it to turn a close into a cancellation.
 */
using AlriVan.Updates;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace AlriVan.Setup;

internal static class Program
{
    /// <summary>
    /// WinForms and the COM objects used here (folder dialog, WScript.Shell) need a single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        using SetupForm setup = new();
        Application.Run(setup);
    }
}

internal sealed class SetupForm : Form
{
    /// <summary>
    /// Holds the cancellation source for the running install. It is non-null only between the start
    /// of a run and its cleanup.
    /// </summary>
    private CancellationTokenSource? _installation;
    private readonly TextBox _folder = new() { Dock = DockStyle.Fill };
    private readonly Button _browse = new() { Text = "Durchsuchen …", AutoSize = true };
    private readonly CheckBox _shortcut = new()
    {
        Text = "Verknüpfung im Windows-Startmenü erstellen",
        AutoSize = true,
        Checked = true
    };
    private readonly Button _install = new() { Text = "Installieren", AutoSize = true };
    private readonly Button _cancel = new() { Text = "Abbrechen", AutoSize = true };
    private readonly Label _status = new() { Dock = DockStyle.Fill, AutoSize = true };

    internal SetupForm()
    {
        Text = "AlriVan installieren";
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(620, 220);
        MinimumSize = new Size(530, 245);
        // The default target is a per-user folder, LocalApplicationData\Programs\AlriVan.
        _folder.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "AlriVan");

        // Rows 0 to 2 fit their content (label, folder box with Browse, checkbox). Row 3, the
        // status, takes the remaining height, and row 4 holds the buttons. Column 0 stretches
        // while column 1 fits the Browse button.
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            ColumnCount = 2,
            RowCount = 5
        };
        _ = layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        _ = layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        for (int row = 0; row < 3; row++)
        {
            _ = layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        _ = layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        _ = layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        Label folderLabel = new() { Text = "Installationsordner", AutoSize = true };
        layout.Controls.Add(folderLabel, 0, 0);
        layout.Controls.Add(_folder, 0, 1);
        layout.Controls.Add(_browse, 1, 1);
        layout.Controls.Add(_shortcut, 0, 2);
        layout.SetColumnSpan(_shortcut, 2);
        layout.Controls.Add(_status, 0, 3);
        layout.SetColumnSpan(_status, 2);

        // With right-to-left flow, Cancel, added first, sits at the right edge and Install sits to
        // its left.
        FlowLayoutPanel actions = new()
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill
        };
        actions.Controls.Add(_cancel);
        actions.Controls.Add(_install);
        layout.Controls.Add(actions, 0, 4);
        layout.SetColumnSpan(actions, 2);

        Controls.Add(layout);
        AcceptButton = _install;
        _browse.Click += (_, _) => Browse();
        _install.Click += async (_, _) => await InstallAsync();
        _cancel.Click += (_, _) => Close();
        // While an install runs, the close is refused and the token is cancelled instead.
        // InstallAsync's finally block then clears _installation, so a second close attempt goes
        // through.
        FormClosing += (_, e) =>
        {
            if (_installation is null)
            {
                return;
            }
            e.Cancel = true;
            _installation.Cancel();
            _cancel.Enabled = false;
        };
    }

    private void Browse()
    {
        using FolderBrowserDialog dialog = new()
        {
            Description = "Installationsordner für AlriVan auswählen",
            UseDescriptionForTitle = true
        };
        // Only an existing folder is preselected in the dialog.
        if (Directory.Exists(_folder.Text))
        {
            dialog.SelectedPath = _folder.Text;
        }
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _folder.Text = dialog.SelectedPath;
        }
    }

    private async Task InstallAsync()
    {
        string target;
        try
        {
            // Relative input is resolved against the current directory. Invalid paths raise one of
            // the caught exceptions, which are shown to the user before any input is locked.
            target = Path.GetFullPath(_folder.Text);
            if (!Path.IsPathRooted(target))
            {
                throw new IOException("Bitte einen absoluten Installationsordner wählen.");
            }
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException)
        {
            MessageBox.Show(this, exception.Message, "AlriVan installieren", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        _install.Enabled = false;
        _browse.Enabled = false;
        _shortcut.Enabled = false;
        _folder.Enabled = false;
        _cancel.Enabled = true;
        _status.Text = "Verbindung zum AlriVan-Server wird aufgebaut …";
        // The source is created after the inputs are locked, so FormClosing can cancel only a run
        // that has really started.
        _installation = new CancellationTokenSource();
        try
        {
            // A Progress<string> created on the UI thread posts each report back to that thread,
            // so ReportStatus can safely touch the label.
            await DownloadAndInstallAsync(target, new Progress<string>(ReportStatus), _installation.Token);
            if (_shortcut.Checked)
            {
                // This also runs when the existing installation was already current and nothing
                // was downloaded.
                CreateShortcut(Path.Combine(target, ReleaseTrust.EntryPoint), target);
            }
            RegisterInstalledProtocol(Path.Combine(target, ReleaseTrust.EntryPoint));

            // The field is cleared before Close so that the FormClosing handler lets this close
            // through instead of cancelling.
            _installation.Dispose();
            _installation = null;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Installation abgebrochen.";
        }
        catch (Exception exception)
        {
            _status.Text = "Installation nicht abgeschlossen.";
            MessageBox.Show(this, exception.Message, "AlriVan installieren", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // On the success path the field is already null, so this cleanup only acts after a
            // cancellation or an error.
            _installation?.Dispose();
            _installation = null;
            _install.Enabled = true;
            _browse.Enabled = true;
            _shortcut.Enabled = true;
            _folder.Enabled = true;
            _cancel.Enabled = true;
        }
    }

    private static async Task DownloadAndInstallAsync(string target, IProgress<string> progress, CancellationToken token)
    {
        // GetDirectoryName returns null for a drive root such as C:\, so installing directly into
        // a root is refused.
        string parent = Path.GetDirectoryName(target)
            ?? throw new IOException("Bitte wähle einen Installationsordner unterhalb eines Laufwerks.");
        Paths.NoLinks(target);
        string manifestPath = Path.Combine(target, "alrivan-release.json");
        ReleaseManifest? installed = null;
        if (File.Exists(target))
        {
            throw new IOException("Am gewählten Pfad befindet sich eine Datei.");
        }
        // A non-empty folder is accepted only if it holds a manifest that ReleaseTrust.Verify
        // accepts. A missing or empty folder leaves installed null and means a fresh install.
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
        {
            Paths.NoLinks(manifestPath);
            if (!File.Exists(manifestPath))
            {
                throw new IOException("Wähle einen leeren Ordner oder eine vorhandene signierte AlriVan-Installation.");
            }
            installed = ReleaseTrust.Verify(File.ReadAllBytes(manifestPath));
        }
        Directory.CreateDirectory(parent);
        // The zip goes to a temp folder, but staging sits beside the target in the same parent,
        // which keeps the later Directory.Move on one volume.
        DirectoryInfo work = Directory.CreateTempSubdirectory("AlriVan-Setup-");
        string staged = Path.Combine(parent, ".alrivan-setup-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(staged);
            string zip = Path.Combine(work.FullName, "AlriVan.zip");
            using UpdateClient client = new();
            progress.Report("Verfügbare Version prüfen …");
            AvailableUpdate update = await client.CheckAsync(token)
                ?? throw new IOException("Aktuell steht kein Installationspaket bereit.");
            // Example: an installed build time equal to or later than the server's means no
            // download. Every listed file is then checked against the manifest, and if all match
            // the method returns without changing anything.
            if (installed is not null && installed.BuildUtc >= update.Manifest.BuildUtc)
            {
                if (!installed.Files.All(file =>
                        ReleaseTrust.Matches(Paths.Under(target, file.Path), file)))
                {
                    throw new IOException("Die vorhandene Installation ist beschädigt. Wähle einen neuen Installationsordner.");
                }
                return;
            }
            await client.DownloadAsync(zip, progress, token);
            progress.Report("Signatur prüfen und AlriVan installieren …");
            if (installed is null)
            {
                // Extraction runs on the thread pool to keep the UI responsive. The token passed
                // to Task.Run only stops the task from starting if cancellation has already been
                // requested.
                await Task.Run(() => InstallVerifiedPackage(
                    zip,
                    staged,
                    target,
                    update.Envelope,
                    token), token);
            }
            else
            {
                await Task.Run(() => UpdateVerifiedPackage(zip, target, installed, update, progress, token), token);
            }
        }
        finally
        {
            // Both temp folders are removed whether the run succeeds, returns early or fails.
            DeleteTemporaryDirectory(staged);
            DeleteTemporaryDirectory(work.FullName);
        }
    }

    internal static void InstallVerifiedPackage(
        string zip,
        string staged,
        string target,
        byte[] envelope,
        CancellationToken token)
    {
        // The package is extracted into staged\program and an empty AddIns folder is added. A last
        // cancellation check happens before the target is touched.
        string program = Path.Combine(staged, "program");
        PackageArchive.ExtractVerified(zip, program, envelope, token);
        _ = Directory.CreateDirectory(Path.Combine(program, "AddIns"));
        token.ThrowIfCancellationRequested();
        Paths.NoLinks(target);
        if (Directory.Exists(target))
        {
            // A non-recursive delete removes only an empty folder, so any content that appeared
            // since the earlier check makes this throw instead of being lost. The Move that
            // follows needs the target to be absent.
            Directory.Delete(target, false);
        }
        Directory.Move(program, target);
    }

    private static void UpdateVerifiedPackage(
        string zip,
        string target,
        ReleaseManifest installed,
        AvailableUpdate update,
        IProgress<string> progress,
        CancellationToken token)
    {
        // The update is prepared in target\.updates\<guid> with the verified payload, the signed
        // envelope as release.json and a job file carrying the installed build time.
        // Installation.Apply then works on that folder.
        string pending = Path.Combine(target, ".updates", Guid.NewGuid().ToString("N"));
        Paths.NoLinks(pending);
        Directory.CreateDirectory(pending);
        try
        {
            PackageArchive.ExtractVerified(zip, Path.Combine(pending, "payload"), update.Envelope, token);
            File.WriteAllBytes(Path.Combine(pending, "release.json"), update.Envelope);
            Paths.WriteJson(Path.Combine(pending, "job.json"), new UpdateJob(
                0,
                0,
                InstalledBuildUtc: installed.BuildUtc));
            token.ThrowIfCancellationRequested();
            Installation.Apply(pending, progress.Report);
        }
        finally
        {
            // The pending folder is kept if it contains journal.json. Otherwise it is removed
            // after both success and failure.
            if (!File.Exists(Path.Combine(pending, "journal.json")))
            {
                DeleteTemporaryDirectory(pending);
            }
        }
    }

    /// <summary>
    /// Removal is best-effort: IO and access errors are ignored, including a missing folder,
    /// because DirectoryNotFoundException is an IOException. Other exceptions still propagate.
    /// </summary>
    private static void DeleteTemporaryDirectory(string directory)
    {
        try
        {
            Directory.Delete(directory, true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Registers the alrivan-installed URL scheme under HKCU\Software\Classes. The empty "URL
    /// Protocol" value marks the key as a protocol handler, and the command passes the URL as a
    /// quoted %1. Running it again overwrites the same values.
    /// </summary>
    private static void RegisterInstalledProtocol(string executable)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\alrivan-installed")!;
        key.SetValue("", "URL:AlriVan-Einrichtung");
        key.SetValue("URL Protocol", "");
        using RegistryKey command = key.CreateSubKey(@"shell\open\command")!;
        command.SetValue("", $"\"{executable}\" \"%1\"");
    }

    private static void CreateShortcut(string executable, string target)
    {
        // This is the current user's Start menu Programs folder, created if it is missing.
        string start = Environment.GetFolderPath(Environment.SpecialFolder.Programs, Environment.SpecialFolderOption.Create);
        // The shortcut is made through late-bound COM. Passing true makes a missing ProgID throw
        // instead of returning null.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell", true)!;
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic? shortcut = null;
        try
        {
            shortcut = shell.CreateShortcut(Path.Combine(start, "AlriVan.lnk"));
            shortcut.TargetPath = executable;
            shortcut.WorkingDirectory = target;
            shortcut.Description = "AlriVan";
            shortcut.Save();
        }
        finally
        {
            // Both COM objects are released even when Save or a property assignment throws.
            if (shortcut is not null)
            {
                _ = Marshal.FinalReleaseComObject(shortcut);
            }
            _ = Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Called only through the Progress instance, so it runs on the UI thread.
    /// </summary>
    private void ReportStatus(string message) => _status.Text = message;
}
