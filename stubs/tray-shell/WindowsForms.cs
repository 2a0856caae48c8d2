/*
 * Stand-in (b) for the Windows tray shell, compiled into the net10.0 build only: just the
 * System.Windows.Forms members that Program.cs and the tray class call. Application.Run prints each
 * visible notify icon's text and menu to standard output, and again after every click. A line on
 * standard input equal to a visible menu item's text clicks that item. MessageBox.Show prints its
 * caption and text. Run returns after ExitThread; the end of standard input does not end it.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;

namespace System.Windows.Forms;

public enum HighDpiMode
{
    SystemAware,
}

public static class Application
{
    private static readonly List<NotifyIcon> VisibleIcons = [];

    public static bool SetHighDpiMode(HighDpiMode mode) => true;

    public static void EnableVisualStyles()
    {
    }

    public static void SetCompatibleTextRenderingDefault(bool defaultValue)
    {
    }

    public static void Run(ApplicationContext context)
    {
        new Thread(() =>
        {
            while (Console.ReadLine() is { } line)
            {
                if (line.Trim().Length > 0)
                    context.Post(() => Click(line.Trim()));
            }
        })
        { IsBackground = true, Name = "Tray stand-in input" }.Start();

        PrintMenus();
        foreach (var action in context.Queue.GetConsumingEnumerable())
            action();
    }

    internal static void SetVisible(NotifyIcon icon, bool visible)
    {
        lock (VisibleIcons)
        {
            VisibleIcons.Remove(icon);
            if (visible) VisibleIcons.Add(icon);
        }
    }

    private static NotifyIcon[] Icons()
    {
        lock (VisibleIcons) return VisibleIcons.ToArray();
    }

    private static void Click(string text)
    {
        var item = Icons()
            .SelectMany(icon => icon.ContextMenuStrip?.VisibleItems() ?? [])
            .FirstOrDefault(candidate => candidate.Text == text);
        if (item is null)
        {
            Console.WriteLine($"[tray] No menu item is named \"{text}\".");
            return;
        }
        item.PerformClick();
        PrintMenus();
    }

    private static void PrintMenus()
    {
        foreach (var icon in Icons())
        {
            var items = icon.ContextMenuStrip?.VisibleItems() ?? [];
            Console.WriteLine($"[tray] {icon.Text}");
            foreach (var item in items)
                Console.WriteLine($"[tray]   {(item.Checked ? "[x] " : "")}{item.Text}");
        }
    }
}

public class ApplicationContext : IDisposable
{
    internal BlockingCollection<Action> Queue { get; } = new();

    internal void Post(Action action)
    {
        try
        {
            Queue.Add(action);
        }
        catch (InvalidOperationException)
        {
            // The loop has ended; nothing more is clicked.
        }
    }

    public void ExitThread() => Queue.CompleteAdding();

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}

public class ToolStripMenuItem
{
    public ToolStripMenuItem(string text, Image? image, EventHandler onClick)
    {
        Text = text;
        Click += onClick;
    }

    public event EventHandler? Click;

    public string Text { get; set; }

    public bool Checked { get; set; }

    public bool Visible { get; set; } = true;

    public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
}

public class ContextMenuStrip : IDisposable
{
    public event CancelEventHandler? Opening;

    public List<ToolStripMenuItem> Items { get; } = [];

    internal ToolStripMenuItem[] VisibleItems()
    {
        Opening?.Invoke(this, new CancelEventArgs());
        return Items.Where(item => item.Visible).ToArray();
    }

    public void Dispose()
    {
    }
}

public class NotifyIcon : IDisposable
{
    private bool _visible;

    public Icon? Icon { get; set; }

    public string Text { get; set; } = "";

    public ContextMenuStrip? ContextMenuStrip { get; set; }

    public bool Visible
    {
        get => _visible;
        set => Application.SetVisible(this, _visible = value);
    }

    public void Dispose() => Visible = false;
}

public static class MessageBox
{
    public static void Show(string text, string caption) =>
        Console.WriteLine($"[tray] {caption}: {text}");
}
