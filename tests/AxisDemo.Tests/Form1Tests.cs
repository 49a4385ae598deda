/*
 * Exercises Form1 through its named child controls: buttons are clicked with PerformClick, mouse
 * presses are raised by calling Control's protected OnMouse methods through reflection, and
 * results are read from the last line of txtLog, the lblPowered and lblFaulted labels, and the
 * position and velocity parsed out of lblInfo. Labels change only when the poll timer ticks, so
 * checks on them go through WaitFor. Some tests open their own ScMotionApi handles under client 9
 * or 88 to look at the card directly, then close them so later tests can open the same ids.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using SCmotion.SoftCard.Sdk;

namespace AxisDemo.Tests
{
    /// <summary>
    /// Drives a shown Form1 as the operator would. The simulated card is one per process and keeps
    /// its axes' state, so each test works on an axis of its own.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        private readonly Form1 form = new Form1();

        public Form1Tests() => form.Show();

        public void Dispose() => form.Close();

        /// <summary>
        /// Find with false searches only the form's direct children, and Single throws when a name
        /// is missing or appears twice.
        /// </summary>
        private T Get<T>(string name) where T : Control => (T)form.Controls.Find(name, false).Single();

        private void Click(string name) => Get<Button>(name).PerformClick();

        /// <summary>
        /// evt picks the method, so "Down" calls OnMouseDown; OnMouseCaptureChanged takes
        /// EventArgs, which MouseEventArgs derives from, so the same argument array serves every
        /// call.
        /// </summary>
        private void Mouse(string name, string evt) =>
            typeof(Control).GetMethod("OnMouse" + evt, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Get<Button>(name), new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });

        /// <summary>
        /// RemoveEmptyEntries drops the empty piece after the trailing newline, so Length is the
        /// number of logged lines, and tests compare it before and after an action to prove nothing
        /// was logged.
        /// </summary>
        private string[] LogLines() =>
            Get<TextBox>("txtLog").Text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

        // Each line starts with the time, "HH:mm:ss" and two spaces.
        private string LastLog() => LogLines().Last().Substring(10);

        /// <summary>
        /// Text and BackColor must both match in the same check.
        /// </summary>
        private bool Shows(string label, string text, Color color) =>
            Get<Label>(label).Text == text && Get<Label>(label).BackColor == color;

        private void SelectAxis(int axis) => Get<NumericUpDown>("numAxis").Value = axis;

        /// <summary>Lets the poll timer tick until the condition holds.</summary>
        private void WaitFor(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(3);
            // The condition is tested again after the loop, so a timeout fails with the current
            // lblInfo text in the message.
            while (!condition() && DateTime.Now < until)
            {
                // DoEvents lets the form's timer tick on this thread; without it the labels would
                // never change while the test waits.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(condition(), "status: " + Get<Label>("lblInfo").Text);
        }

        // NaN until the first tick has shown a status.
        private double Shown(int group)
        {
            var m = Regex.Match(Get<Label>("lblInfo").Text, @"位置 (\S+)\s+速度 (\S+)");
            // NaN never equals a number, so a wait such as Velocity() == 0 keeps going until a
            // status has been shown.
            return m.Success ? double.Parse(m.Groups[group].Value) : double.NaN;
        }

        private double Position() => Shown(1);

        private double Velocity() => Shown(2);

        private void ConnectAndPowerOn(int axis)
        {
            // The axis is selected before connecting so every command that follows goes to it.
            SelectAxis(axis);
            Click("btnConnect");
            Click("btnPowerOn");
        }

        [Fact]
        public void Start_ShowsTheWindowWithItsControls()
        {
            Assert.Equal("轴使能与点动演示", form.Text);
            foreach (var name in new[] { "btnConnect", "btnDisconnect", "numAxis", "numSpeed", "btnPowerOn", "btnPowerOff",
                "btnReset", "lblPowered", "lblFaulted", "btnJogNeg", "btnJogPos", "btnStop", "lblInfo", "txtLog" })
                Assert.True(Get<Control>(name).Visible, name);
        }

        [Fact]
        public void Connect_TakesControlAndStartsThePoll()
        {
            Click("btnConnect");
            Assert.Equal("连接成功，已取得控制权", LastLog());
            WaitFor(() => Get<Label>("lblInfo").Text.StartsWith("位置"));

            ScMotionCard other = null;
            // A second client can open while the form holds the card, but it cannot take ownership
            // from it.
            Assert.Equal(0, ScMotionApi.SCM_OpenProjectConfig("", 9, ref other));
            Assert.NotEqual(0, ScMotionApi.SCM_RequestOwner(other));
            ScMotionApi.SCM_Close(other);

            Click("btnConnect");
            Assert.Equal("已经连接了", LastLog());
        }

        [Fact]
        public void Disconnect_StopsTheAxisAndReleasesTheCard()
        {
            ConnectAndPowerOn(5);
            Mouse("btnJogPos", "Down");
            Click("btnDisconnect");
            Assert.Equal("已断开", LastLog());
            // Counting lines here shows that the later MouseUp logs nothing once disconnected.
            int lines = LogLines().Length;
            Mouse("btnJogPos", "Up");
            Assert.Equal(lines, LogLines().Length);

            ScMotionCard card = null;
            var s = new SCM_AXIS_STATUS();
            Assert.Equal(0, ScMotionApi.SCM_OpenProjectConfig("", 88, ref card));
            // Ownership succeeds only if the form released it, and the zero velocity shows
            // disconnecting stopped axis 5 even though the jog button was still held.
            Assert.Equal(0, ScMotionApi.SCM_RequestOwner(card));
            ScMotionApi.SCM_AxisGetStatus(card, 5, ref s);
            Assert.Equal(0, s.actualVelocity);
            ScMotionApi.SCM_Close(card);

            // Closing the window disconnects too.
            var log = Get<TextBox>("txtLog");
            Click("btnConnect");
            form.Close();
            Assert.EndsWith("已断开\r\n", log.Text);
            // Opening client 88 fails while a handle for 88 is open, and the form connects as
            // client 88, so success shows closing the form closed its handle.
            Assert.Equal(0, ScMotionApi.SCM_OpenProjectConfig("", 88, ref card));
            ScMotionApi.SCM_Close(card);
        }

        [Fact]
        public void PowerOnAndOff_ShowInTheStatus()
        {
            ConnectAndPowerOn(1);
            Assert.Equal("使能 轴1，返回码 0", LastLog());
            WaitFor(() => Shows("lblPowered", "已使能", Color.LimeGreen));

            Click("btnPowerOff");
            Assert.Equal("下使能 轴1，返回码 0", LastLog());
            WaitFor(() => Shows("lblPowered", "未使能", Color.Gainsboro));
        }

        [Fact]
        public void Reset_ClearsTheFaultOfARefusedJog()
        {
            SelectAxis(2);
            Click("btnConnect");
            // With power off, the card refuses the jog, sets the axis fault and returns a nonzero
            // code, which the regex accepts whatever its value.
            Click("btnPowerOff");
            Mouse("btnJogPos", "Down");
            Assert.Matches(@"^点动 轴2 方向1 速度10，返回码 [1-9]\d*$", LastLog());
            Mouse("btnJogPos", "Up");
            WaitFor(() => Shows("lblFaulted", "故障", Color.OrangeRed));
            // A refused jog never sets a velocity, so the axis stays at rest.
            Assert.Equal(0, Velocity());

            Click("btnReset");
            Assert.Equal("复位 轴2，返回码 0", LastLog());
            WaitFor(() => Shows("lblFaulted", "无故障", Color.Gainsboro));
        }

        [Fact]
        public void Stop_BringsAJoggingAxisToRest()
        {
            ConnectAndPowerOn(3);
            Mouse("btnJogPos", "Down");
            WaitFor(() => Velocity() == 10);

            Click("btnStop");
            Assert.Equal("停止 轴3，返回码 0", LastLog());
            WaitFor(() => Velocity() == 0);
            double stopped = Position();
            // With velocity 0 the card adds nothing to the position as time passes, so after the
            // pause the shown position must be the same.
            Thread.Sleep(300);
            WaitFor(() => Position() == stopped);
            Mouse("btnJogPos", "Up");
        }

        [Fact]
        public void Jog_MovesWhileHeldAndStopsOnRelease()
        {
            ConnectAndPowerOn(4);
            WaitFor(() => Get<Label>("lblPowered").Text == "已使能");
            double start = Position();

            Mouse("btnJogPos", "Down");
            Assert.Equal("点动 轴4 方向1 速度10，返回码 0", LastLog());
            // At 10 units a second, moving more than 1 unit takes just over 0.1 s, well inside the
            // three-second wait.
            WaitFor(() => Position() > start + 1 && Velocity() == 10);
            Mouse("btnJogPos", "Up");
            Assert.Equal("点动收手 轴4，返回码 0", LastLog());
            WaitFor(() => Velocity() == 0);

            double top = Position();
            Mouse("btnJogNeg", "Down");
            Assert.Equal("点动 轴4 方向-1 速度10，返回码 0", LastLog());
            WaitFor(() => Position() < top - 1 && Velocity() == -10);

            // Losing the mouse capture while held (a window switch or a popup) stops the jog, and
            // the MouseUp that may still come sends nothing more.
            Mouse("btnJogNeg", "CaptureChanged");
            Assert.Equal("点动收手 轴4，返回码 0", LastLog());
            WaitFor(() => Velocity() == 0);
            int lines = LogLines().Length;
            Mouse("btnJogNeg", "Up");
            Assert.Equal(lines, LogLines().Length);
        }

        [Fact]
        public void StatusPoll_ShowsTheSelectedAxisAsTheCardReportsIt()
        {
            ScMotionCard other = null;
            // The card does not check ownership for power or jog, so client 9 can start axis 6
            // moving at 5 units a second before the form connects.
            ScMotionApi.SCM_OpenProjectConfig("", 9, ref other);
            ScMotionApi.SCM_AxisPower(other, 6, 1);
            ScMotionApi.SCM_AxisJog(other, 6, 1, 5, 0, 0);
            SelectAxis(6);
            Click("btnConnect");
            WaitFor(() => Get<Label>("lblPowered").Text == "已使能" && Velocity() == 5);

            SelectAxis(7);
            // Switching to an axis no command has touched shows its default unpowered, resting
            // state, proving the labels follow the selected axis.
            WaitFor(() => Get<Label>("lblPowered").Text == "未使能" && Velocity() == 0);
            // Axis state lasts for the whole process, so axis 6 is stopped before the handle is
            // closed.
            ScMotionApi.SCM_AxisStop(other, 6);
            ScMotionApi.SCM_Close(other);
        }

        [Fact]
        public void CommandsBeforeConnecting_AskForAConnection()
        {
            foreach (var name in new[] { "btnPowerOn", "btnPowerOff", "btnReset", "btnStop" })
            {
                Click(name);
                Assert.Equal("请先连接", LastLog());
            }
            Mouse("btnJogNeg", "Down");
            Assert.Equal("请先连接", LastLog());
            int lines = LogLines().Length;
            Mouse("btnJogNeg", "Up");
            Assert.Equal(lines, LogLines().Length);
        }

        [Fact]
        public void Connect_RefusedByTheCard_LeavesTheProgramDisconnected()
        {
            ScMotionCard other = null;
            // Holding client 88 open makes the form's own open of that id fail, and the card's
            // error text ends up in the log.
            ScMotionApi.SCM_OpenProjectConfig("", 88, ref other);
            Click("btnConnect");
            Assert.Matches(@"^连接失败，返回码 [1-9]\d*：client 88 already has an open handle$", LastLog());
            Click("btnPowerOn");
            Assert.Equal("请先连接", LastLog());
            ScMotionApi.SCM_Close(other);

            ScMotionApi.SCM_OpenProjectConfig("", 9, ref other);
            // Client 9 owns the card, so the form's open succeeds but its request for ownership is
            // refused.
            ScMotionApi.SCM_RequestOwner(other);
            Click("btnConnect");
            Assert.Matches(@"^取控制权失败，返回码 [1-9]\d*$", LastLog());
            ScMotionApi.SCM_Close(other);

            // The card opened for the refused control was closed again, so a new connect opens afresh.
            Click("btnConnect");
            // Connecting works only because both other handles have been closed by this point.
            Assert.Equal("连接成功，已取得控制权", LastLog());
        }
    }
}
