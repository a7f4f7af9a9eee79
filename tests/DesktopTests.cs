using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using EvnoTro.FMDesktop;
using UnityEngine;
using Xunit;

// Runs under Xvfb with two screens (see README): screen 0 is 640x480, screen 1 is 320x240.
public class DesktopTests
{
    // B, G, R of the colour painted on screen 0's root window.
    static readonly byte[] Painted = { 0x20, 0x80, 0xF0 };

    public DesktopTests()
    {
        Process.Start("xsetroot", "-solid #F08020").WaitForExit();
    }

    static Texture2D Capture(FMDesktop desktop)
    {
        for (int attempt = 0; attempt < 300; attempt++)
        {
            desktop.RequestUpdate(false);
            if (desktop.UpdateFrameTask().Result && desktop.GetFrameWidth() > 0) return desktop.GetTextureFrame();
            Thread.Sleep(10);
        }
        throw new TimeoutException("no frame");
    }

    static int PixelsNotPainted(Texture2D frame)
    {
        byte[] bgra = frame.GetRawTextureData();
        return Enumerable.Range(0, bgra.Length / 4).Count(i => bgra[i * 4] != Painted[0] || bgra[i * 4 + 1] != Painted[1] || bgra[i * 4 + 2] != Painted[2]);
    }

    [Fact]
    public void EachScreenIsCapturedAtItsSize()
    {
        Assert.Equal(2, FMDesktopCore.GetMonitorCount());

        // The reader logs its log buffer once it opens: the message, then only zero bytes.
        TextWriter stderr = Console.Error;
        var log = new StringWriter();
        Console.SetError(log);
        var screen0 = new FMDesktop(0, false, false);
        Texture2D frame = Capture(screen0);
        Console.SetError(stderr);
        Assert.Matches(@"LOG: 0 \| X screen 0 [^\0]+\0+\n", log.ToString());
        Assert.Equal((640, 480), (frame.width, frame.height));
        Assert.Equal((640, 480), (screen0.GetFrameWidth(), screen0.GetFrameHeight()));
        Assert.Equal(0, PixelsNotPainted(frame));
        screen0.Close();

        var screen1 = new FMDesktop(1, false, false);
        frame = Capture(screen1);
        Assert.Equal((320, 240), (frame.width, frame.height));
        screen1.Close();

        var pastTheCount = new FMDesktop(5, false, false);
        Assert.Equal(640, Capture(pastTheCount).width);
        pastTheCount.Close();
    }

    [Fact]
    public void CursorOptionChangesReopenTheReader()
    {
        var desktop = new FMDesktop(0, true, false);
        Assert.InRange(PixelsNotPainted(Capture(desktop)), 1, 64 * 64);

        // The same value keeps the capture; another one closes it until the next RequestUpdate.
        desktop.ShowCursor(true);
        Assert.Equal(640, desktop.GetFrameWidth());
        desktop.ShowCursor(false);
        Assert.Equal(0, desktop.GetFrameWidth());
        Assert.Equal(0, PixelsNotPainted(Capture(desktop)));

        desktop.SupportHiDPI(true);
        Assert.Equal(0, desktop.GetFrameWidth());
        Assert.Equal(640, Capture(desktop).width);

        desktop.Close();
        Assert.Equal((0, 0), (desktop.GetFrameWidth(), desktop.GetFrameHeight()));
    }

    [Fact]
    public void CloseWhileStartingOrCapturingIsSafe()
    {
        var desktop = new FMDesktop(0, false, false);
        // Close while initialisation waits, then while an async capture still runs.
        desktop.RequestUpdate(false);
        desktop.Close();
        Thread.Sleep(100);
        for (int attempt = 0; attempt < 5; attempt++)
        {
            Assert.Equal(640, Capture(desktop).width);
            desktop.RequestUpdate(true);
            desktop.Close();
        }
        Thread.Sleep(100);
        Assert.Equal(640, Capture(desktop).width);
        desktop.Close();
    }
}
