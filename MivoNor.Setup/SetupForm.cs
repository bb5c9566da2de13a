/*
 * A Windows Forms setup wizard that lets the user pick one of three programs bundled in a zip
 * payload, choose a folder and install it. The constructor builds the whole layout, scaling every
 * pixel size by the screen DPI through Auto, while the radio buttons, directory box and two flags
 * decide the default install path. Clicking Install validates the input, then runs
 * EnsureDesktopRuntimeAsync, which may download and quietly install the .NET 9 desktop runtime,
 * before InstallPayload extracts the chosen entries on a worker thread and adds a Start Menu
 * shortcut. Progress reaches the bar and status label through an IProgress, and SetBusy locks the
 * inputs meanwhile.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace MivoNor.Setup;

internal sealed class SetupForm : Form
{
    /// <summary>
    /// The zip archive holding every program's files; it is rewound before each extraction and the
    /// archive reader leaves it open, so the stream outlives each install attempt.
    /// </summary>
    private readonly Stream _payload;
    /// <summary>
    /// Sized from the static Choices array, which is initialized before any instance exists; the
    /// constructor fills one slot per choice, and later code such as SetBusy relies on every slot
    /// being set.
    /// </summary>
    private readonly RadioButton[] _choiceButtons = new RadioButton[Choices.Length];
    private readonly TextBox _directory = new();
    private readonly CheckBox _launchAfterInstall = new();
    private readonly Button _installButton = new();
    private readonly Button _browseButton = new();
    private readonly Label _status = new();
    private readonly ProgressBar _progressBar = new();
    /// <summary>
    /// Marks writes made by OnChoiceChanged so the directory box's TextChanged handler does not
    /// count them as user edits.
    /// </summary>
    private bool _updatingDirectory;
    /// <summary>
    /// Once set, OnChoiceChanged stops replacing the path, so a folder the user typed or browsed to
    /// survives changes of program.
    /// </summary>
    private bool _directoryChangedByUser;
    /// <summary>
    /// Ratio of the screen's horizontal DPI to 96; at 144 DPI it is 1.5, so Auto(600) yields 900.
    /// </summary>
    private readonly float _dpiScale;

    public SetupForm(Stream payload, Stream? logoStream)
    {
        _payload = payload;
        
        // Get DPI scale factor for auto-DPI handling
        using (Graphics g = this.CreateGraphics())
        {
            _dpiScale = g.DpiX / 96f;
        }
        
        Text = "MivoNor Setup";
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f * _dpiScale, 96f * _dpiScale);
        MinimumSize = new Size(Auto(600), Auto(560));
        ClientSize = new Size(Auto(830), Auto(900));
        BackColor = Color.FromArgb(245, 247, 251);
        Font = new Font("Segoe UI", 10f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        
        // The window takes the icon associated with the running setup executable when one is
        // found.
        var icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? string.Empty);
        if (icon is not null) Icon = icon;

        var page = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(Auto(24)),
            AutoScroll = true,
            BackColor = BackColor
        };
        Controls.Add(page);

        var header = new Panel
        {
            Width = Auto(772),
            Height = Auto(120),
            BackColor = Color.FromArgb(24, 28, 40),
            Padding = new Padding(Auto(18), Auto(12), Auto(18), Auto(12)),
            Margin = new Padding(0, 0, 0, Auto(16))
        };
        // The logo arrives as icon data; the Icon itself is disposed at the end of this block,
        // while the bitmap made by ToBitmap stays with the PictureBox.
        if (logoStream is not null)
        {
            using var logo = new Icon(logoStream);
            var logoBox = new PictureBox
            {
                Image = logo.ToBitmap(),
                Size = new Size(Auto(80), Auto(80)),
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(Auto(12), Auto(13)),
                BackColor = Color.Transparent
            };
            header.Controls.Add(logoBox);
        }
        var title = new Label
        {
            Text = "MivoNor Setup",
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 18f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(Auto(86), Auto(12))
        };
        header.Controls.Add(title);
        header.Controls.Add(new Label
        {
            Text = "Choose one program to install",
            ForeColor = Color.FromArgb(199, 207, 224),
            AutoSize = true,
            Location = new Point(Auto(89), Auto(48))
        });
        page.Controls.Add(header);

        var choicesPanel = new FlowLayoutPanel
        {
            Width = Auto(772),
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, Auto(16)),
            BackColor = Color.Transparent
        };
        choicesPanel.Controls.Add(new Label
        {
            Text = "Select the single program for this installation:",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
            ForeColor = Color.FromArgb(43, 51, 68),
            Margin = new Padding(0, 0, 0, Auto(8))
        });

        // Each RadioButton sits in its own bordered panel, and WinForms groups radio buttons per
        // container, so the buttons do not uncheck each other on their own; the CheckedChanged
        // handler below does it by hand.
        for (var index = 0; index < Choices.Length; index++)
        {
            var choice = Choices[index];
            var row = new Panel
            {
                Width = Auto(772),
                Height = Auto(150),
                BackColor = Color.White,
                Margin = new Padding(0, 0, 0, Auto(8)),
                Padding = new Padding(Auto(10)),
                BorderStyle = BorderStyle.FixedSingle
            };
            var radio = new RadioButton
            {
                Text = choice.Name,
                Tag = choice,
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
                Location = new Point(Auto(12), Auto(10))
            };
            // Only the button that became checked acts; the unchecks it triggers fire this handler
            // again with Checked false and return at once, so OnChoiceChanged runs once per
            // selection.
            radio.CheckedChanged += delegate
            {
                if (!radio.Checked)
                {
                    return;
                }

                foreach (var otherRadio in _choiceButtons)
                {
                    // Slots of _choiceButtons not yet filled are null, and the clicked button
                    // itself must stay checked.
                    if (otherRadio is not null && !ReferenceEquals(otherRadio, radio))
                    {
                        otherRadio.Checked = false;
                    }
                }

                OnChoiceChanged();
            };
            _choiceButtons[index] = radio;
            row.Controls.Add(radio);
            row.Controls.Add(new Label
            {
                Text = choice.Description,
                AutoSize = false,
                Location = new Point(Auto(36), Auto(52)),
                Size = new Size(Auto(680), Auto(84)),
                Font = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(91, 101, 120)
            });
            choicesPanel.Controls.Add(row);
        }

        // Checking the first choice runs its handler, which calls OnChoiceChanged; by now every
        // button exists, so SelectedChoice can find it.
        _choiceButtons[0].Checked = true;
        page.Controls.Add(choicesPanel);

        var pathPanel = new FlowLayoutPanel
        {
            Width = Auto(772),
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, Auto(16)),
            BackColor = Color.Transparent
        };
        pathPanel.Controls.Add(new Label
        {
            Text = "Install location",
            AutoSize = true,
            ForeColor = Color.FromArgb(43, 51, 68),
            Margin = new Padding(0, 0, 0, Auto(4))
        });
        var directoryRow = new FlowLayoutPanel
        {
            Width = Auto(772),
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, Auto(8)),
            BackColor = Color.Transparent
        };
        _directory.Width = Auto(714);
        _directory.Height = Auto(40);
        // Any edit not made inside OnChoiceChanged, including typing, marks the path as
        // user-chosen from then on.
        _directory.TextChanged += delegate { if (!_updatingDirectory) _directoryChangedByUser = true; };
        directoryRow.Controls.Add(_directory);
        _browseButton.Text = "📁";
        _browseButton.Size = new Size(Auto(50), Auto(40));
        _browseButton.Font = new Font("Segoe UI", 11f);
        _browseButton.Margin = new Padding(0, 0, 0, Auto(10));
        _browseButton.FlatStyle = FlatStyle.Flat;
        _browseButton.FlatAppearance.BorderColor = Color.FromArgb(200, 208, 224);
        _browseButton.Click += delegate { BrowseForDirectory(); };
        directoryRow.Controls.Add(_browseButton);
        pathPanel.Controls.Add(directoryRow);
        _launchAfterInstall.Text = "Run the selected program when setup finishes";
        _launchAfterInstall.Checked = true;
        _launchAfterInstall.AutoSize = true;
        pathPanel.Controls.Add(_launchAfterInstall);
        page.Controls.Add(pathPanel);

        var bottomPanel = new FlowLayoutPanel
        {
            Width = Auto(772),
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.Transparent
        };

        _status.Text = "Ready to install one program.";
        _status.AutoSize = true;
        _status.ForeColor = Color.FromArgb(76, 86, 106);
        _status.Margin = new Padding(0, 0, 0, Auto(6));
        bottomPanel.Controls.Add(_status);

        _progressBar.Width = Auto(772);
        _progressBar.Height = Auto(22);
        _progressBar.Minimum = 0;
        _progressBar.Maximum = 100;
        _progressBar.Margin = new Padding(0, 0, 0, Auto(12));
        bottomPanel.Controls.Add(_progressBar);

        var footerPanel = new FlowLayoutPanel
        {
            Width = Auto(772),
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Color.Transparent
        };

        _installButton.Text = "Install";
        _installButton.Size = new Size(Auto(130), Auto(44));
        _installButton.BackColor = Color.FromArgb(218, 179, 44);
        _installButton.ForeColor = Color.FromArgb(24, 28, 40);
        _installButton.FlatStyle = FlatStyle.Flat;
        _installButton.FlatAppearance.BorderSize = 0;
        _installButton.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
        // The handler awaits the install so the UI thread keeps pumping messages;
        // InstallSelectedAsync catches its own errors and reports them in message boxes.
        _installButton.Click += async delegate { await InstallSelectedAsync(); };
        footerPanel.Controls.Add(_installButton);
        
        var infoLabel = new Label
        {
            Text = "Each setup run installs one program.",
            AutoSize = true,
            Height = Auto(44),
            ForeColor = Color.FromArgb(91, 101, 120),
            Padding = new Padding(0, Auto(10), 0, 0)
        };

        var footerSpacer = new Panel
        {
            Width = Auto(772),
            Height = Auto(54),
            BackColor = Color.Transparent
        };

        infoLabel.Location = new Point(0, Auto(10));
        // At x 642 with a width of 130, the button's right edge meets the 772-wide spacer; adding
        // it to footerSpacer below moves it there, since a control has only one parent.
        _installButton.Location = new Point(Auto(642), 0);
        footerSpacer.Controls.Add(infoLabel);
        footerSpacer.Controls.Add(_installButton);
        bottomPanel.Controls.Add(footerSpacer);
        page.Controls.Add(bottomPanel);

        // Makes sure the directory box holds the default path for the selected program before the
        // form appears.
        OnChoiceChanged();
        
        // Fit the window on screen when it is shown
        Shown += delegate
        {
            // Shrinks the window to the monitor's working area minus a margin, but never below 480
            // pixels. The old minimum size is cleared first so it cannot hold the window larger,
            // then lowered to match, so it never exceeds the chosen size.
            var availableArea = Screen.FromControl(this).WorkingArea;
            var maxWidth = availableArea.Width - Auto(32);
            var maxHeight = availableArea.Height - Auto(32);
            
            MinimumSize = Size.Empty;
            // Example at scale 1.0 on a 1366x728 working area: width is min(830, max(480, 1334)) =
            // 830, height is min(900, max(480, 696)) = 696, and the minimum then becomes 600x560.
            Size = new Size(
                Math.Min(Auto(830), Math.Max(480, maxWidth)),
                Math.Min(Auto(900), Math.Max(480, maxHeight)));
            
            MinimumSize = new Size(
                Math.Min(Auto(600), Width),
                Math.Min(Auto(560), Height));
            
            CenterToScreen();
        };
    }

    /// <summary>
    /// Scales a design-time pixel size by _dpiScale, rounding halves up and never returning less
    /// than 1; at scale 1.25, Auto(18) is 22.5, rounded to 23, and Auto(0) is 1.
    /// </summary>
    private int Auto(int value) => Math.Max(1, (int)Math.Round(value * _dpiScale, MidpointRounding.AwayFromZero));

    /// <summary>
    /// First throws if no button is checked; the Tag cast yields null only for a non-AppChoice tag,
    /// which the ?? turns into the message shown to the user.
    /// </summary>
    private AppChoice SelectedChoice => _choiceButtons
        .First(button => button.Checked)
        .Tag as AppChoice ?? throw new InvalidOperationException("Select an application to install.");

    /// <summary>
    /// Fills the directory box with the Program Files folder plus the chosen program's display
    /// name, unless the user has set the path; the flag around the write stops TextChanged from
    /// treating it as a user edit.
    /// </summary>
    private void OnChoiceChanged()
    {
        if (_directoryChangedByUser)
        {
            return;
        }

        _updatingDirectory = true;
        _directory.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), SelectedChoice.Name);
        _updatingDirectory = false;
    }

    /// <summary>
    /// The dialog starts at the typed folder if it exists, else at its parent folder, else at
    /// Program Files; a cancelled dialog leaves both the path and the flag unchanged.
    /// </summary>
    private void BrowseForDirectory()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose the installation folder for " + SelectedChoice.Name,
            ShowNewFolderButton = true,
            SelectedPath = Directory.Exists(_directory.Text)
                ? _directory.Text
                : Path.GetDirectoryName(_directory.Text) ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Set before the text changes, so the path counts as user-chosen even though TextChanged
        // would set it too.
        _directoryChangedByUser = true;
        _directory.Text = dialog.SelectedPath;
    }

    /// <summary>
    /// Input is checked first and only raises a warning; the busy state starts only once a choice
    /// and a full path that is not an existing file are known.
    /// </summary>
    private async Task InstallSelectedAsync()
    {
        AppChoice choice;
        string installDirectory;
        try
        {
            choice = SelectedChoice;
            if (string.IsNullOrWhiteSpace(_directory.Text))
            {
                throw new InvalidOperationException("Choose an installation folder.");
            }
            // GetFullPath resolves relative input against the current directory and throws on
            // malformed paths; the catch below shows that as a warning.
            installDirectory = Path.GetFullPath(_directory.Text.Trim());
            if (File.Exists(installDirectory))
            {
                throw new InvalidOperationException("The installation location points to a file.");
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "MivoNor Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        SetBusy(true);
        _progressBar.Value = 0;
        // Progress is created here on the UI thread, so reports from the worker thread in
        // InstallPayload are posted back before they touch controls; percentages are clamped
        // because ProgressBar.Value throws outside 0 to 100.
        var progress = new Progress<(int Percent, string Message)>(value =>
        {
            _progressBar.Value = Math.Clamp(value.Percent, 0, 100);
            _status.Text = value.Message;
        });

        // Close runs only after the finally block has re-enabled the controls; any failure leaves
        // the form open for another attempt.
        var installationCompleted = false;
        try
        {
            await EnsureDesktopRuntimeAsync(progress);
            await Task.Run(() => InstallPayload(choice, installDirectory, progress));
            _progressBar.Value = 100;
            _status.Text = choice.Name + " installed.";

            var shouldLaunch = _launchAfterInstall.Checked;
            var result = MessageBox.Show(
                this,
                shouldLaunch ? choice.Name + " was installed. Start it now?" : choice.Name + " was installed successfully.",
                "Setup complete",
                shouldLaunch ? MessageBoxButtons.YesNo : MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            if (shouldLaunch && result == DialogResult.Yes)
            {
                // The program is started through the shell from its own folder, so relative paths
                // inside it resolve against the install location. A failed start leaves the
                // installation complete.
                try
                {
                    Process.Start(new ProcessStartInfo(Path.Combine(installDirectory, choice.Executable))
                    {
                        WorkingDirectory = installDirectory,
                        UseShellExecute = true
                    });
                }
                catch (Exception exception)
                {
                    MessageBox.Show(this, "Could not start " + choice.Name + ":\r\n\r\n" + exception.Message, "MivoNor Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            installationCompleted = true;
        }
        catch (Exception exception)
        {
            // Failures from the runtime check, the download, the runtime installer or the
            // extraction all end here; the form stays open with its inputs restored.
            _status.Text = "Installation did not complete.";
            MessageBox.Show(
                this,
                "Could not install " + choice.Name + ":\r\n\r\n" + exception.Message,
                "Installation failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }

        if (installationCompleted)
        {
            Close();
        }
    }

    /// <summary>
    /// Returns at once when a 9.x desktop runtime is listed; otherwise it downloads the x64 runtime
    /// installer, runs it elevated and quietly, and checks again afterwards, so an installer that
    /// exits cleanly without leaving a runtime still counts as a failure.
    /// </summary>
    private async Task EnsureDesktopRuntimeAsync(IProgress<(int Percent, string Message)> progress)
    {
        if (HasNet9DesktopRuntime())
        {
            return;
        }

        // Only reached when no 9.x desktop runtime is listed; the temp folder keeps the downloaded
        // installer apart from other runs and is deleted once the download or the installer ends,
        // whatever the result.
        var installerDirectory = Directory.CreateTempSubdirectory("MivoNor-");
        var installerPath = Path.Combine(installerDirectory.FullName, "MivoNor-WindowsDesktopRuntime-9-x64.exe");
        try
        {
            progress.Report((0, ".NET 9 Desktop Runtime is missing. Downloading it from Microsoft…"));

            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // with progress instead of being buffered in memory first.
            using var response = await client.GetAsync(
                "https://aka.ms/dotnet/9.0/windowsdesktop-runtime-win-x64.exe",
                HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;

            using var input = await response.Content.ReadAsStreamAsync();
            using (var output = new FileStream(installerPath, FileMode.Create, FileAccess.Write, FileShare.None, 131072, true))
            {
                var buffer = new byte[131072];
                long received = 0;
                int read;
                while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length))) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    // Without a positive Content-Length the percentage stays at 0; with one, 40 MB
                    // received of 50 MB gives 80.
                    var percent = total is > 0 ? (int)Math.Clamp(received * 100 / total.Value, 0, 100) : 0;
                    progress.Report((percent, $"Downloading .NET 9 Desktop Runtime… {percent}%"));
                }
            }

            progress.Report((0, "Installing .NET 9 Desktop Runtime…"));
            // The runas verb needs UseShellExecute and asks the user for elevation; a declined
            // prompt makes Process.Start throw, which ends in the caller's failure message.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/install /quiet /norestart",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            }) ?? throw new InvalidOperationException("Could not start the Microsoft .NET Desktop Runtime installer.");

            // Waiting for the exit keeps the installer file in place until it finishes, since the
            // finally block deletes the temporary folder.
            await process.WaitForExitAsync();

            // 3010 means success with a reboot required.
            if (process.ExitCode != 0 && process.ExitCode != 3010)
            {
                throw new InvalidOperationException($"The .NET Desktop Runtime installer returned error {process.ExitCode}.");
            }
        }
        finally
        {
            // Cleanup errors are swallowed so they never replace the download or installer result.
            try { Directory.Delete(installerDirectory.FullName, true); } catch { }
        }

        if (!HasNet9DesktopRuntime())
        {
            throw new InvalidOperationException("The .NET 9 Desktop Runtime installation could not be detected after setup.");
        }
    }

    /// <summary>
    /// Looks only for dotnet.exe under the Program Files folder and matches a line of its
    /// --list-runtimes output such as "Microsoft.WindowsDesktop.App 9.0.0 [path]"; a missing
    /// executable, a failed start or any exception all count as no runtime.
    /// </summary>
    private static bool HasNet9DesktopRuntime()
    {
        var dotnetPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "dotnet.exe");
        if (!File.Exists(dotnetPath))
        {
            return false;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = dotnetPath,
                Arguments = "--list-runtimes",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            });
            if (process is null)
            {
                return false;
            }

            // The output is read to the end before waiting, so the child process cannot block on a
            // full output pipe.
            var runtimes = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            return runtimes.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Any(line => line.StartsWith("Microsoft.WindowsDesktop.App 9.", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread; the shared payload stream is rewound first so a repeated
    /// attempt reads the archive from the start, and only entries under the "&lt;Id&gt;/Files/"
    /// prefix, with backslashes normalized, are extracted.
    /// </summary>
    private void InstallPayload(AppChoice choice, string installDirectory, IProgress<(int Percent, string Message)> progress)
    {
        Directory.CreateDirectory(installDirectory);
        _payload.Position = 0;
        using var archive = new ZipArchive(_payload, ZipArchiveMode.Read, leaveOpen: true);
        var prefix = choice.Id + "/Files/";
        var entries = archive.Entries
            .Select(entry => new { Entry = entry, Name = entry.FullName.Replace('\\', '/') })
            .Where(item => item.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && item.Entry.Name.Length > 0)
            .ToArray();
        if (entries.Length == 0)
        {
            throw new InvalidDataException("The setup file does not contain the selected application's files.");
        }

        var totalBytes = entries.Sum(entry => entry.Entry.Length);
        var writtenBytes = 0L;
        var buffer = new byte[128 * 1024];
        foreach (var item in entries)
        {
            // Example: the entry "Client/Files/bin/a.dll" with the prefix "Client/Files/" gives
            // the relative path "bin\a.dll".
            var relativePath = item.Name[prefix.Length..].Replace('/', Path.DirectorySeparatorChar);
            var destinationPath = Path.GetFullPath(Path.Combine(installDirectory, relativePath));
            // Rejects any entry whose resolved path leaves the install folder, such as one with
            // "..\" segments; the added trailing separator stops a sibling folder like "App2" from
            // matching "App".
            if (!destinationPath.StartsWith(Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The setup payload contains an invalid path.");
            }

            var destinationDirectory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }
            using var source = item.Entry.Open();
            // FileMode.Create overwrites an existing file, so reinstalling into the same folder
            // replaces files in place.
            using var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                destination.Write(buffer, 0, read);
                writtenBytes += read;
                // totalBytes sums uncompressed lengths, so the percentage follows bytes written;
                // with 3 MB written of 12 MB it reports 25, and an all-empty payload reports 100.
                var percent = totalBytes == 0 ? 100 : (int)(writtenBytes * 100 / totalBytes);
                progress.Report((percent, $"Installing {choice.Name}… {percent}%"));
            }
        }

        TryCreateStartMenuShortcut(choice, installDirectory);
    }

    /// <summary>
    /// Creates a shortcut in an all-users Start Menu subfolder through the WScript.Shell COM
    /// object, late-bound with dynamic; a missing ProgID or any error, such as no write access
    /// there, ends the method without failing the install, and the finally block releases both COM
    /// objects.
    /// </summary>
    private static void TryCreateStartMenuShortcut(AppChoice choice, string installDirectory)
    {
        object? shortcut = null;
        object? link = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                return;
            }

            shortcut = Activator.CreateInstance(shellType);
            if (shortcut is null)
            {
                return;
            }

            dynamic shell = shortcut;
            var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "MivoNor");
            Directory.CreateDirectory(startMenu);
            link = shell.CreateShortcut(Path.Combine(startMenu, choice.Name + ".lnk"));
            dynamic shortcutLink = link;
            shortcutLink.TargetPath = Path.Combine(installDirectory, choice.Executable);
            shortcutLink.WorkingDirectory = installDirectory;
            // The ",0" suffix selects the first icon inside the executable.
            shortcutLink.IconLocation = Path.Combine(installDirectory, choice.Executable) + ",0";
            shortcutLink.Description = choice.Name;
            shortcutLink.Save();
        }
        catch
        {
            // A Start Menu entry is helpful but not required for a successful installation.
        }
        finally
        {
            if (link is not null && Marshal.IsComObject(link))
            {
                Marshal.FinalReleaseComObject(link);
            }
            if (shortcut is not null && Marshal.IsComObject(shortcut))
            {
                Marshal.FinalReleaseComObject(shortcut);
            }
        }
    }

    /// <summary>
    /// Called with true before the install and with false in a finally block, so the inputs come
    /// back even after an error.
    /// </summary>
    private void SetBusy(bool busy)
    {
        foreach (var button in _choiceButtons)
        {
            button.Enabled = !busy;
        }
        _directory.Enabled = !busy;
        _browseButton.Enabled = !busy;
        _launchAfterInstall.Enabled = !busy;
        _installButton.Enabled = !busy;
        UseWaitCursor = busy;
    }

    /// <summary>
    /// Id is the folder prefix inside the payload zip, Name is the display text and also the
    /// default folder and shortcut name, and Executable is the file that is launched and that the
    /// shortcut points to.
    /// </summary>
    private static readonly AppChoice[] Choices =
    [
        new AppChoice(
            "Server",
            "MivoNor Server",
            "MivoNor.Server.exe",
            "Manage client sessions, tickets, reports, and hotspot access."),
        new AppChoice(
            "Client",
            "MivoNor Client",
            "MivoNor.Client.exe",
            "Install the MivoNor client on a workstation."),
        new AppChoice(
            "FrontDesk",
            "MivoNor FrontDesk",
            "MivoNor.FrontDesk.exe",
            "Control Server from a separate workstation.")
    ];

    private sealed record AppChoice(string Id, string Name, string Executable, string Description);
}
