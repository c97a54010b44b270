/*
 * Calls the private ChineseGame.ShowCredit by reflection with preparation callbacks. The test
 * expects the callback to run off the calling thread and its progress to show on the splash. A
 * failing callback must surface as an IOException, and only after the splash has been visible for
 * a while.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class CreditTests {
    private static void ShowCredit(Action<Action<int, int>> prepare) {
        // Reflection wraps whatever the method throws in TargetInvocationException, so the inner
        // exception is rethrown to let Assert.Throws see its real type.
        try { typeof(ChineseGame).GetMethod("ShowCredit", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { prepare }); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    [Fact]
    public void CreditRunsThePreparationBehindTheSplash() {
        string runtime = (string)Sample.Private("Runtime");
        Directory.CreateDirectory(runtime);
        File.WriteAllBytes(Path.Combine(runtime, "chsfont.arc"), Sample.FontArc());
        int worker = 0; string shown = null;
        ShowCredit(delegate (Action<int, int> progress) {
            worker = Thread.CurrentThread.ManagedThreadId;
            progress(1, 2);
            // The pause gives the splash time to show the reported progress; its label is then
            // read on the splash's own UI thread through Invoke.
            Thread.Sleep(2600);
            Form splash = Application.OpenForms[0];
            shown = (string)splash.Invoke(new Func<string>(delegate { return splash.Controls[0].Text; }));
        });
        Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, worker);
        Assert.EndsWith("正在准备游戏资源  1 / 2", shown);
        Stopwatch visible = Stopwatch.StartNew();
        // Assert.Throws matches the exact type, so the callback's InvalidDataException must come
        // out as a plain IOException with the same message.
        IOException failure = Assert.Throws<IOException>(() => ShowCredit(delegate { throw new InvalidDataException("失败"); }));
        Assert.Equal("失败", failure.Message);
        Assert.True(visible.ElapsedMilliseconds >= 1600);
    }
}
