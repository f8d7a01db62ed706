using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Threading;
using System.Media;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SmartClone.Protocol;
using SmartClone.Bin;
using SmartClone.Hex;
using SmartClone.WebOs;

namespace SmartClone.App
{
    public partial class MainForm : Form
    {
        [DllImport("user32.dll")]
        static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);
        [DllImport("user32.dll")]
        static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        const int WM_SETREDRAW = 0x000B;

        TvClean.Data _acData;
        RoundButton _acBtn;
        ToolButton _acRestore;
        Label _acStatus, _acMem;
        bool _acBusy;
        static string TvCleanDir => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TV Demo", "backups");

        TvClean.Data AcData()
        {
            if (_acData == null)
            {
                try
                {
                    using (System.IO.Stream s = typeof(MainForm).Assembly.GetManifestResourceStream("SmartClone.tvclean.json"))
                    using (System.IO.StreamReader r = new System.IO.StreamReader(s, System.Text.Encoding.UTF8))
                        _acData = TvClean.Load(r.ReadToEnd());
                }
                catch { _acData = new TvClean.Data(); }
            }
            return _acData;
        }

        Card AdbCleanCard()
        {
            Card card = new Card("CLEAN TV  (remove ads & bloat)", "◉", Theme.Success, 10) { Height = 290 };
            Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface };
            _acBtn = new RoundButton { Text = "CLEAN", Sub = "TV", Tint = Theme.Success, Location = new Point(14, 10) };
            _acBtn.Click += (s, e) => AcClean();
            TableLayoutPanel right = new TableLayoutPanel
            {
                Location = new Point(160, 8), Size = new Size(420, 210), BackColor = Theme.Surface,
                ColumnCount = 1, RowCount = 4
            };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 66f));  // description
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));  // RAM/ROM before→after
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));  // status
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));  // Restore button
            Label desc = new Label
            {
                Dock = DockStyle.Fill, ForeColor = Theme.Muted, Font = Theme.Small, BackColor = Theme.Surface, UseMnemonic = false,
                Text = "One click: backs up the TV, disables its brand's ad / bloat apps (nothing uninstalled), and shows RAM + storage before → after."
            };
            _acMem = new Label { Dock = DockStyle.Fill, ForeColor = Theme.Fg, Font = Theme.MonoSm, BackColor = Theme.Surface, Text = "RAM + storage will show here (before → after).", AutoEllipsis = true };
            _acStatus = new Label { Dock = DockStyle.Fill, ForeColor = Theme.Muted, Font = Theme.UI, BackColor = Theme.Surface, Text = "Connect a TV above, then press CLEAN.", AutoEllipsis = true };
            _acRestore = MakeButton("RESTORE from backup…", "ghost", 200);
            _acRestore.Click += (s, e) => AcRestore();
            FlowLayoutPanel restoreRow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Surface };
            restoreRow.Controls.Add(_acRestore);
            right.Controls.Add(desc, 0, 0);
            right.Controls.Add(_acMem, 0, 1);
            right.Controls.Add(_acStatus, 0, 2);
            right.Controls.Add(restoreRow, 0, 3);
            body.Controls.Add(right);
            body.Controls.Add(_acBtn);
            body.Resize += (s, e) =>
            {
                right.Width = Math.Max(Px(200), body.ClientSize.Width - right.Left - Px(10));
            };
            card.Body.Controls.Add(body);
            return card;
        }

        MemSnap AcReadMem(string ser)
        {
            MemSnap m = new MemSnap();
            try
            {
                string info = AdbShell(ser, "cat /proc/meminfo", 15000);
                m.RamTotalKb = MeminfoKb(info, "MemTotal");
                m.RamAvailKb = MeminfoKb(info, "MemAvailable");
                foreach (string line in (AdbShell(ser, "df /data", 15000) ?? "").Replace("\r", "").Split('\n'))
                {
                    string[] p = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    long t, u;
                    if (p.Length >= 4 && long.TryParse(p[1], out t) && long.TryParse(p[3], out u))
                    { m.RomTotalKb = t; m.RomFreeKb = u; }
                }
                m.Ok = m.RamTotalKb > 0;
            }
            catch { }
            return m;
        }

        static long MeminfoKb(string s, string key)
        {
            Match m = Regex.Match(s ?? "", key + @":\s+(\d+)");
            return m.Success ? long.Parse(m.Groups[1].Value) : 0;
        }

        static string MbF(long kb) { return kb > 0 ? (kb / 1024.0).ToString("0") + " MB" : "?"; }
        static string GbF(long kb) { return kb > 0 ? (kb / 1048576.0).ToString("0.0") + " GB" : "?"; }

        static string MemLine(MemSnap b)
        {
            return "RAM free " + MbF(b.RamAvailKb) + " / " + MbF(b.RamTotalKb) + "    Storage free " + GbF(b.RomFreeKb) + " / " + GbF(b.RomTotalKb);
        }

        static string MemCompare(MemSnap b, MemSnap a)
        {
            return "RAM free " + MbF(b.RamAvailKb) + " → " + MbF(a.RamAvailKb) + "    Storage free " + GbF(b.RomFreeKb) + " → " + GbF(a.RomFreeKb);
        }

        void AcSay(string t, Color c) { _acStatus.Text = t; _acStatus.ForeColor = c; }

        Page _adbPage;
        TextBox _adbIp, _adbPortBox, _adbCmd, _adbText, _adbAppFind, _adbOut;
        Label _adbStatus, _adbCur, _adbInfo, _adbHome;
        ComboBox _adbAppKind, _adbLaunchers;
        ListView _adbApps;
        string _adbSerial;
        bool _adbBusy;

        const string AdbTmpPng = "/data/local/tmp/brasalia_screen.png";

        const string AdbZipUrl = "https://dl.google.com/android/repository/platform-tools-latest-windows.zip";
        const string AdbTermsUrl = "https://developer.android.com/studio/terms";
        bool _adbDownloading;
        const string GoogleSigner = "Google LLC";

        volatile string _partFailReason;

        string _superFailReason;

        const string BsChkOff = "☐";
        const string BsChkOn = "☑";
        const string BsBrand = "MSTAR";

        Page _bsPage;
        EmmcImage _bsImg;
        volatile bool _bsCancel;
        bool _bsBusy;
        BsList _bsTree;
        ToolButton _bsSaveChecked, _bsSaveAll, _bsCancelBtn;
        Label _bsInfo, _bsCount, _bsStatus, _bsPct;
        FlatBar _bsBar;
        System.Windows.Forms.CheckBox _bsOpenFolder, _bsAutoReport;
        TextBox _bsSearch;
        ContextMenuStrip _bsMenu;
        ToolStripMenuItem _bsMiSave, _bsMiReplace, _bsMiOpen, _bsMiErase;
        Point _bsLastMouse;
        ExtFs _fbFs;
        BsPart _fbPart;
        Stream _fbFh;
        TreeView _fbTree;
        Label _fbTitle, _fbStat;
        TextBox _fbFind;
        ContextMenuStrip _fbMenu;
        ToolStripMenuItem _fbMiExtract;

        Panel _bsStudio, _nfPanel, _ecPanel, _rpPanel, _ehPanel;
        ToolButton[] _bsSubTabs;

        Panel _chatBar, _chatPanel, _chatHost;
        WebPage _chatWeb;
        bool _chatLoaded, _chatExpanded;

        Panel _mascotHost;
        WebPage _mascotWeb;
        const int MascotW = 360;
        const int MascotMinWidth = 1150;
        const string BrasaliaAiUrl = "https://assistant.example/";
        System.Windows.Forms.Timer _gazeTimer;
        System.Windows.Forms.Timer _menuCueTimer;

        volatile bool _connecting;
        bool _scanBusy;
        bool _disconnecting;
        bool _manualDisconnect;

        StatusLed _led;
        Label _connLbl;
        Label _devLbl;
        Label _crumb;
        ToolButton _btnConnect;
        PageHost _tabs;
        MenuStrip _menu;

        RichTextBox _log;
        string _logFile;
        Panel _rail;
        Panel _topBar;
        SimHost _simHost;
        IconButton _webReloadBtn, _webFullBtn;
        ToolButton _webBackBtn;
        Action _onWebReload, _onWebBack;
        Action _placeTop;
        bool _webFull;
        bool _webTsPrev;
        const int RailW = 96;

        ToolButton _bellBtn;
        Label _bellBadge;
        Page _notifPage;
        int _notifUnread;
        bool _notifPopped;
        System.Windows.Forms.Timer _notifTimer;

        NavToggle _navToggle;
        System.Windows.Forms.FlowLayoutPanel _navFlow;
        System.Windows.Forms.Timer _navAnim;
        bool _navCollapsed;

        bool _autoScaled;
        Queue<Control> _warm;

        bool _replacingForTheme;
        static bool _rebuilding;
        static string _rebuildPage;
        static Rectangle _rebuildBounds;
        static FormWindowState _rebuildState;
        static bool _backgroundStarted;
        int _lastUsbNote;

        Page _emPage;
        volatile bool _emBusy;
        SmartClone.Protocol.CdcProgrammer.EmmcInfo _emInfo;
        string _emFile;
        Label _emStatus, _emMfg, _emCap, _emBoot, _emRpmb, _emCid, _emHealth, _emFileLbl, _emBarLbl;
        ComboBox _emPart, _emWidth;
        TextBox _emStart, _emMb;
        ToolButton _emDetect, _emRead, _emWrite, _emVerify, _emCancel, _emFull, _emBrowse;
        FlatBar _emBar;
        RichTextBox _emLog;

        bool _ecBusy;
        volatile bool _ecCancel;
        TextBox _ecUser, _ecBoot1, _ecBoot2, _ecExt, _ecRpmb, _ecName, _ecOut, _ecLog;
        Label _ecChip, _ecChecks, _ecNameNote, _ecStatus;
        System.Windows.Forms.CheckBox _ecKeep, _ecSplit;
        ToolButton _ecDirToRt, _ecDirToUfi, _ecDirToEj, _ecGo, _ecStop, _ecOpen, _ecPick;
        FlatBar _ecBar;

        TextBox _ehPath;
        Label _ehInfo, _ehVerdict, _ehPct;
        FlatBar _ehBar;
        ListView _ehList;

        Panel _ehuPanel;
        FlatBar _ehuBar;
        Label _ehuStatus, _ehuDetail;
        volatile bool _ehuBusy;

        Page _fwPage;
        string _fwPath, _fwSha, _stm32;
        string[] _fwUrls;
        bool _fwChecked;
        volatile bool _fwRunning;

        bool _dfuChecking;

        Label _fwServerLbl, _fwFileLbl, _fwEngineLbl, _fwDevLbl, _fwDevDot, _fwStatus, _fwPct;
        ToolButton _fwBtnEngine, _fwBtnFixEngine, _fwBtnDevice;
        string _fwEngineProblem;
        FlatBar _fwBar;
        FwRing _fwRing;
        double _fwPctValue, _fwTarget;
        bool _engineDownloading;
        bool _driverBusy;
        bool _driverTried;

        Page _hxPage;
        HexView _hxView;
        FlowLayoutPanel _hxTabs;
        Label _hxStatus, _hxInsp, _hxEmpty;

        ListBox _hxBookmarks;
        ToolButton _hxInsBtn;
        Form _hxFindWin;

        const string SecHome = "HOME";
        const string SecClone = "SMART CLONE";
        const string SecCommunity = "COMMUNITY";
        const string SecVideos = "VIDEOS";
        const string SecLibrary = "FIX LIBRARY";
        const string SecProfile = "PROFILE";
        const string SecNotifications = "NOTIFICATIONS";

        Panel _toolStrip;
        Panel _homeScroll;
        Control _devBox;
        Label _homeDev;
        Label _profAccount, _profDevice;

        Label _pdName, _pdAge, _pdShop, _pdStreetKey, _pdStreet, _pdCity, _pdPin, _pdSkill, _pdNote;
        bool _profLoading;

        const string SimLiveUrl = "https://community-sim.example/";

        Page _icPage;
        Protocol.ChipInfo _chip;
        string _bufferName;
        volatile bool _opRunning;

        Label _chipReadout, _progLbl, _notice, _noticeDot, _hexPageLbl;
        ToolButton _bSize, _bDetect, _bManual, _bRead, _bLoad, _bWrite, _bErase, _bVerify, _bBlank, _bCancel;
        FlatBar _progBar;
        HexView _hexView;
        Label _hexPos;
        long _pDone, _pTotal;
        int _pBase;
        const int HexPageBytes = 8192;

        Page _irPage;
        volatile bool _irRunning;
        FlowLayoutPanel _irRows;
        Label _irStatus;
        TextBox _irRemote, _irRaw;
        ToolButton _irStart, _irStop;
        const string IrIdleOff = "Programmer not connected. Plug in the Smart Clone tool — it connects automatically, then START CAPTURE turns on here.";
        const string IrIdleOn = "Ready — press START CAPTURE, then press buttons on the remote.";

        const long LgRam = 17301504L;
        const string LgPart = "logo";
        Panel _logoPanel;
        System.Windows.Forms.ComboBox _lgTransport, _lgItem, _lgBg;
        PictureBox _lgPreview;
        Label _lgStatus, _lgInfo, _lgPct;
        FlatBar _lgBar;
        ToolButton _lgLoadImg, _lgUpload, _lgSave, _lgSaveCur;
        byte[] _lgTemplate;
        byte[] _lgOutput;
        List<LogoItem> _lgItems;
        string _lgNewPath;
        bool _lgBusy;
        volatile bool _uartXferBusy;

        bool _nfBusy;
        volatile bool _nfCancel;
        EmmcImage _nfOld, _nfNew;
        TextBox _nfOldPath, _nfNewPath, _nfNames;
        Label _nfOldInfo, _nfNewInfo, _nfStatus;
        FlatBar _nfBar;
        ListView _nfList;
        CheckBox _nfShowAll;
        ToolButton _nfCompare, _nfCopy, _nfStop;

        const string SonyNames = "eeprom_a, eeprom, pram";
        const string MiNames = "factory, misc, param";
        const string T950Names = "factory, param";
        ToolButton _nfAuto, _nfSony, _nfMi, _nfT950;

        TextBox _opLib;
        ListView _opList;
        ComboBox _opMirror;
        Label _opStatus;
        RichTextBox _opLog;
        ToolButton _opWriteBtn;
        string _opRoot;

        Panel _ptPanel;
        System.Windows.Forms.ComboBox _ptVendor, _ptPort;
        TextBox _ptRam;
        Label _ptNote, _ptStatus, _ptCount;
        FlowLayoutPanel _ptList;
        int _ptLastUsb, _ptLastAuto, _ptLastAction;

        string[] _ptSeq;
        int _ptSeqIdx, _ptWaitMark, _ptWaited, _ptTimeout;
        bool _ptSeqRead;
        Partition _ptSeqPart;
        VendorProfile _ptSeqProfile;
        string _ptSeqRam;

        TextBox _rmId, _rmSearch;
        ListView _rmList;
        Label _rmValid, _rmStatus;
        RichTextBox _rmLog;
        ToolButton _rmWriteBtn;

        volatile Action<string> _uartSink;
        volatile bool _uartCatchSuspended;
        volatile bool _recovRunning, _recovCancel;
        Label[] _easySteps;
        Label _easyStatus, _easyDetail;
        RichTextBox _easyTail;
        Button _easyBtn;
        CheckBox _easyShowDetails;
        volatile bool _recovVerbose;
        System.Windows.Forms.Timer _easyTimer;
        DateTime _easyT0;
        volatile bool _recovSuper;
        int _recovRxLines;
        int _recovActTick;

        Label _rootStatus;
        bool _rootBusy;

        EmmcImage _rpImg;
        bool _rpBusy;
        volatile bool _rpCancel;
        TextBox _rpPath;
        Label _rpInfo, _rpStatus;
        CheckBox _rpShowAll;
        ListView _rpList;
        FlatBar _rpBar;
        ToolButton _rpRepair, _rpStop;

        Panel _rotPanel;
        ComboBox _rotMode;
        Label _rotCur, _rotStatus;
        volatile bool _rotBusy;

        Page _sdPage;
        Label _sdStatus, _sdPath;
        ListView _sdList;
        Panel _sdBox;
        string _sdDrive, _sdCwd;
        HashSet<string> _sdBefore;
        int _sdTries;

        Page _uartPage;
        volatile bool _uartOpen, _uartHold, _uartConsole;
        Label _uartConsoleLed;
        bool _uartCatchFired;
        int _uartLines;
        volatile UartSessionRecorder _uartRec;
        string _uartLastSession, _uartLastSummary;
        const int OutcomeMinLines = 20;
        RichTextBox _term;
        ComboBox _uartBaud, _uartLineEnd, _uartSet, _uartPortBox;
        StatusLed _uartLed;
        Label _uartDestructive;
        FlowLayoutPanel _uartFilterRow;
        TextBox _uartSend, _uartFilter;
        ToolButton _uartOpenBtn, _uartHoldStop;
        Label _uartStatus, _uartHoldLbl;
        Panel _uartHoldBox;
        FlatBar _uartHoldBar;
        System.Windows.Forms.CheckBox _uartAutoCatch;
        FlowLayoutPanel _uartCmdList;
        bool _uartLocalEcho;
        const int HoldMs = 20000;
        const int HoldRepeatMs = 50;

        const string UsbDefaultLib = @"C:\Users\user\Desktop\9602,9612 config";
        const string UsbKeep = "— Keep the board's own —";
        TextBox _usbLib;
        ComboBox _usbPanel, _usbRemote;
        PictureBox _usbLogo;
        Label _usbLogoName;
        Label _usbStatus;
        RichTextBox _usbLog;
        ToolButton _usbBuildBtn;
        FlowLayoutPanel _usbMainStrip, _usbBoardStrip;
        string _usbLogoOverride;
        string _usbBoardKey;
        Panel _usbBoardView, _usbOpView, _usbRmView;
        string _usbMainKey;

        Panel _vbmPanel;
        Label _vbmFile, _vbmVer, _vbmStatus;
        ComboBox _vbmSlot;
        CheckBox _vbmAlsoB;
        string _vbmPath;
        volatile bool _vbmBusy;

        PakImage _pak;
        string _webRoot, _webWork;
        BoardProfile _webBoard;
        bool _webBusy;
        ComboBox _webBoardBox, _webRes, _webMirror, _webSwap, _webFormat, _webSwing, _webDiv;
        TextBox _webPwm, _webBrand, _webMaker, _webBoardMaker, _webIr, _webEsn;
        TextBox _wsFileText;
        CheckBox _webCutBg;
        Panel _webLogo, _webDisplay, _webBrandPage, _webFiles;
        FlowLayoutPanel _wsLvds, _wsUhd, _wsGallery;
        WsTile _wsSelTile;
        PictureBox _wsFileImg;
        Label _wsDispStatus, _wsBrandStatus;
        Label _wsFileLbl;
        TreeView _webTree;
        RichTextBox _webLog;
        ToolButton _webOpen, _webSave;
        ToolButton[] _wsTabBtns;
        string _wsCurFile;
        bool _wsCurCrLf, _wsCurEditable;
    }
}
