using System.IO;
using SmartClone.Firmware;
using SmartClone.Protocol;
using SmartClone.Security;

namespace SmartClone.App;

public partial class MainForm
{
    // Where the published firmware lives; each URL has its detached signature at URL + ".sig".
    static readonly string[] FwServerUrls = { "https://firmware.brasalia.example/smartclone/firmware.bin" };

    void FwStatus(string t, Color c) { _fwStatus.Text = t; _fwStatus.ForeColor = c; }

    /// <summary>Steps, ring and buttons follow the flow state (load → update → busy → done).</summary>
    void FwSync()
    {
        int cur = _fwState == "load" ? 0 : _fwState == "done" ? 2 : 1;
        for (int i = 0; i < _fwSteps.Count; i++)
        {
            bool done = i < cur || _fwState == "done";
            _fwSteps[i][0].BackColor = done ? Theme.Success : i == cur ? Theme.Accent : Theme.Overlay;
            _fwSteps[i][0].ForeColor = done || i == cur ? Theme.OnBright : Theme.Muted;
            _fwSteps[i][1].ForeColor = i == cur ? Theme.Fg : Theme.Muted;
        }
        _fwBtnDevice.Enabled = !_fwRunning && !_dfuChecking;
        _fwRing.Set(_fwState, _fwPctValue);
    }

    void FwOnShown()
    {
        FwSync();
        if (_fwChecked) return;
        _fwChecked = true;
        _fwUrls = FwServerUrls;
        _fwServerLbl.Text = "Checking the firmware server…";
        FwServer.CheckAsync(_fwUrls).ContinueWith(t => Ui(() =>
        {
            if (t.IsFaulted) { _fwChecked = false; _fwServerLbl.Text = "Firmware server not reachable — choose a firmware file you have."; return; }
            _fwServerLbl.Text = "Latest firmware is on the server (" + ChipDb.FmtSize(t.Result) + ") — click to download it.";
        }));
    }

    /// <summary>Asks the engine whether the tool is in USB update (DFU) mode; <paramref name="then"/> gets the answer.</summary>
    void FwCheckDevice(Action<bool> then)
    {
        if (_dfuChecking || _fwRunning) return;
        if (_stm32 == null)
        {
            _fwDevLbl.Text = "Update engine not found — press FIX ENGINE"; _fwDevLbl.ForeColor = Theme.Warning;
            then?.Invoke(false);
            return;
        }
        _dfuChecking = true;
        _fwDevLbl.Text = "Checking…"; _fwDevLbl.ForeColor = Theme.Muted;
        FwSync();
        var prog = _stm32;
        Task.Run(() => { bool ok = Stm32Flasher.CheckDfu(prog, out var msg, out var engineFailed, out var driverMissing); return (ok, msg, engineFailed, driverMissing); })
            .ContinueWith(t => Ui(() =>
            {
                _dfuChecking = false;
                var (ok, msg, engineFailed, driverMissing) = t.IsFaulted ? (false, t.Exception.GetBaseException().Message, false, false) : t.Result;
                _fwDevDot.ForeColor = ok ? Theme.Success : Theme.Error;
                _fwDevLbl.Text = ok ? "Device ready in update mode" : msg.Split('\n')[0];
                _fwDevLbl.ForeColor = ok ? Theme.Success : Theme.Muted;
                new ToolTip().SetToolTip(_fwDevLbl, msg);
                Log("Firmware update: " + msg.Replace("\n", " "), ok ? Theme.Success : Theme.Warning);
                if (engineFailed) { _fwEngineProblem = msg; _fwEngineLbl.Text = "Engine cannot run"; _fwEngineLbl.ForeColor = Theme.Error; _fwBtnFixEngine.Visible = true; }
                if (driverMissing) FwEnsureDriver(false, thenRecheck: true);
                FwSync();
                then?.Invoke(ok);
            }));
    }

    /// <summary>Choose a firmware file (a dialog when <paramref name="path"/> is null); only a genuine,
    /// intact BRASALIA file is taken. Its SHA-256 is pinned until it is flashed.</summary>
    void FwPickFile(string path = null)
    {
        if (path == null)
        {
            using var ofd = new OpenFileDialog { Title = "Choose the firmware file", Filter = "Firmware (*.bin)|*.bin|All files (*.*)|*.*", InitialDirectory = _settings.SaveDir };
            if (ofd.ShowDialog(this) != DialogResult.OK) return;
            path = ofd.FileName;
        }
        FwInfo info;
        try { info = FwLock.Inspect(path); }
        catch (FwLockException ex) { FwStatus(ex.Message, Theme.Error); LogErr("Firmware file refused: " + ex.Message); return; }
        _fwPath = path;
        _fwSha = Pinned.Sha256Of(path);
        _fwFileLbl.Text = Path.GetFileName(path) + "   " + info.AppVerStr;
        _fwFileLbl.ForeColor = Theme.Fg;
        new ToolTip().SetToolTip(_fwFileLbl, path + "\nSHA-256 " + _fwSha);
        LogInfo("Firmware file: " + path + " (" + info.AppVerStr + ", build " + info.BuildId + ")");
        _fwState = "update"; _fwPctValue = _fwTarget = 0;
        FwStatus("Ready — tap  UPDATE  to flash " + info.AppVerStr, Theme.Fg);
        FwSync();
    }

    /// <summary>Downloads the published firmware; it is kept only if its BRASALIA signature verifies.</summary>
    void FwDownload()
    {
        if (_fwUrls == null) return;
        var urls = _fwUrls;
        _fwServerLbl.Text = "Downloading firmware…";
        var progress = new Progress<long[]>(p => _fwServerLbl.Text = "Downloading firmware…  " + ChipDb.FmtSize(p[0]) + (p[1] > 0 ? "  of " + ChipDb.FmtSize(p[1]) : ""));
        Task.Run(async () =>
        {
            string tmp = await FwServer.DownloadAsync(urls, progress).ConfigureAwait(false), sig = null;
            try
            {
                foreach (var u in urls) { try { sig = await FwServer.GetSmallTextAsync(u + ".sig").ConfigureAwait(false); break; } catch { } }
                if (!FwServer.SignatureOk(tmp, sig)) throw new FwLockException("The downloaded firmware is not signed by BRASALIA — refused.");
                string dest = Path.Combine(Settings.Dir, "firmware", FwLock.Inspect(tmp).Name);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(tmp, dest, true);
                return dest;
            }
            finally { try { File.Delete(tmp); } catch { } }
        }).ContinueWith(t => Ui(() =>
        {
            if (t.IsFaulted)
            {
                var why = t.Exception.GetBaseException().Message;
                _fwServerLbl.Text = "Download failed — click to try again.";
                FwStatus(why, Theme.Error); LogErr("Firmware download failed: " + why);
                return;
            }
            _fwServerLbl.Text = "Downloaded: " + t.Result;
            LogOk("Firmware downloaded: " + t.Result);
            FwPickFile(t.Result);
        }));
    }

    /// <summary>UPDATE: checks the engine, the chosen file (unchanged since it was chosen) and the device, then flashes.</summary>
    void FwStart()
    {
        if (_fwRunning || _dfuChecking) return;
        if (_fwPath == null) { FwPickFile(); return; }
        if (_stm32 == null || _fwEngineProblem != null) { FwStatus("Update engine not ready — press FIX ENGINE", Theme.Error); return; }
        if (!Pinned.FileMatches(_fwPath, _fwSha))
        {
            _fwPath = _fwSha = null; _fwState = "load"; _fwFileLbl.Text = "No file selected"; _fwFileLbl.ForeColor = Theme.Muted;
            FwStatus("The firmware file changed since it was chosen — choose it again", Theme.Error); FwSync();
            return;
        }
        FwStatus("Looking for the device in update mode…", Theme.Info);
        FwCheckDevice(ok =>
        {
            if (!ok) { FwStatus("No device in update mode — see HOW TO ENTER UPDATE MODE", Theme.Warning); return; }
            _fwRunning = true; _fwState = "busy"; _fwPhase = "init"; _fwPctValue = _fwTarget = 0;
            _fwAnim.Start(); FwSync();
            string prog = _stm32, path = _fwPath;
            LogInfo("Firmware update: flashing " + Path.GetFileName(path) + "…");
            Task.Run(() => Stm32Flasher.Flash(prog, path,
                    (p, label, phase) => Ui(() => { _fwTarget = Math.Max(_fwTarget, p); _fwPhase = phase; if (!string.IsNullOrEmpty(label)) FwStatus(label, Theme.Info); }),
                    (msg, level) => Log(msg, level == "error" ? Theme.Error : level == "warning" ? Theme.Warning : level == "success" ? Theme.Success : Theme.Info)))
                .ContinueWith(t => Ui(() =>
                {
                    _fwRunning = false;
                    string err = t.IsFaulted ? t.Exception.GetBaseException().Message : t.Result;
                    if (err == null) { _fwState = "done"; _fwTarget = 100; FwStatus("Update complete ✓", Theme.Success); LogOk("Firmware update complete"); }
                    else { _fwState = "update"; _fwTarget = 0; FwStatus("Update failed — see the log", Theme.Error); LogErr("Firmware update failed: " + err); }
                    _fwAnim.Start(); FwSync();
                }));
        });
    }
}
