/*
 * Builds the USB LAB page: a body panel stacks three tool views, and a header holds a title, a
 * subtitle and a strip of tab buttons. Each button is keyed to one view through _usbMainTabs, and
 * after building, the "board" view is selected and UsbReload is called.
 */
namespace SmartClone.App;

/// <summary>USB LAB: main tabs for the 9216/9602, OnePlus and Realme config tools.</summary>
public partial class MainForm
{
    private void BuildUsbLabTab()
    {
        var page = MakePage("USB LAB");
        _tabs.Add(page);

        var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
        _usbBoardView = BuildUsbBoardView();
        _usbOpView = BuildOnePlusContent();
        _usbRmView = BuildRealmeContent();
        // WinForms docks the last-added control first. The Fill body therefore goes in before the
        // header, and the title, added last, sits above the subtitle and the tab strip.
        body.Controls.Add(_usbBoardView);
        body.Controls.Add(_usbOpView);
        body.Controls.Add(_usbRmView);

        var head = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = Theme.Bg, Padding = new Padding(12, 2, 12, 0) };
        var title = new Label
        {
            Dock = DockStyle.Top, Height = 30, Text = "USB LAB",
            Font = Theme.F("Segoe UI", 16f, FontStyle.Bold), ForeColor = Theme.Fg,
            Padding = new Padding(0, 4, 0, 0)
        };
        var sub = new Label
        {
            Dock = DockStyle.Top, Height = 24, MaximumSize = new Size(900, 0), ForeColor = Theme.Muted,
            Text = "Config USBs for TV boards — pick a tool: 9602 / 9216 tvconfig, OnePlus LoadData, or Realme Project ID."
        };

        _usbMainStrip = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 38, WrapContents = false,
            BackColor = Theme.Bg, Padding = new Padding(0, 4, 0, 2)
        };
        UsbAddMainTab("9216 / 9602", "board");
        UsbAddMainTab("OnePlus", "oneplus");
        UsbAddMainTab("Realme", "realme");

        head.Controls.Add(_usbMainStrip);
        head.Controls.Add(sub);
        head.Controls.Add(title);

        page.Controls.Add(body);
        page.Controls.Add(head);

        UsbSelectMain("board");
        UsbReload();
    }

    private void UsbAddMainTab(string label, string key)
    {
        var b = new ToolButton
        {
            Text = label, Kind = "ghost", Height = 32, Font = Theme.Btn,
            Margin = new Padding(0, 0, 6, 0), Tag = key
        };
        b.FitWidth(120);
        b.Click += (_, _) => UsbSelectMain(key);
        // The key indexes the button for later selection; a repeated key would replace the stored
        // entry while both buttons stay in the strip.
        _usbMainTabs[key] = b;
        _usbMainStrip.Controls.Add(b);
    }
}
