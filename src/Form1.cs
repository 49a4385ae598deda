/*
 * A Windows Forms demo that opens a motion-card session from a fixed config file, takes control of
 * it, and then drives one axis with power, reset, stop and press-and-hold jog buttons. The axis is
 * whichever one the axis spinner shows. The card handle is the shared state. Each axis command
 * handler returns early with a prompt while the handle is null. A 200 ms timer runs only between a
 * successful connect and the teardown, and it copies the selected axis status into the three
 * status labels. Teardown stops the axis, releases control and closes the card, both on the
 * Disconnect button and when the form closes.
 */
using System.Text;
using SCmotion.SoftCard.Sdk;

namespace AxisDemo
{
    /// <summary>
    /// 通讯建立成功后，对一个已经连上的轴做使能、下使能、复位、停止和点动。
    ///
    /// 几种操作：
    ///   - 复位（SCM_AxisReset）。
    ///   - 使能 / 下使能（SCM_AxisPower）：
    ///       1 = 使能；
    ///       0 = 下使能。
    ///   - 点动（SCM_AxisJog）：按给定方向/速度持续运动，直到停止命令下达。
    ///
    /// 点动用法：按钮按下时启动点动，松开时停止。
    /// 这里简单地用 MouseDown / MouseUp 实现"按住运动、松开停止"；按住时失去鼠标捕获也停止。
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// The fixed path and client id are passed to SCM_OpenProjectConfig on every connect.
        /// </summary>
        private const string ConfigPath = @"C:\ProgramData\SoftSC\softcard.runtime.json";
        private const int ClientId = 88;

        /// <summary>
        /// Null while disconnected. It is filled through ref by SCM_OpenProjectConfig and set back
        /// to null on each failed connect step and in Disconnect, so a null check serves as the
        /// connection test throughout.
        /// </summary>
        private ScMotionCard card;

        /// <summary>
        /// Set by StartJog and cleared by StopJog, so that a jog is stopped once, by whichever of
        /// MouseUp and MouseCaptureChanged comes first.
        /// </summary>
        private bool jogging;

        private Button btnConnect;
        private Button btnDisconnect;
        private Label label1;
        private NumericUpDown numAxis;
        private Label label2;
        private NumericUpDown numSpeed;
        private Button btnPowerOn;
        private Button btnPowerOff;
        private Button btnReset;
        private Label lblPowered;
        private Label lblFaulted;
        private Button btnJogNeg;
        private Button btnJogPos;
        private Button btnStop;
        private Label lblInfo;
        private TextBox txtLog;
        private System.Windows.Forms.Timer tmrPoll;
        private System.ComponentModel.IContainer components = null;

        public Form1()
        {
            InitializeComponent();
        }

        // -------- 连接 / 断开 --------
        private void btnConnect_Click(object sender, EventArgs e)
        {
            // Refuses a second connect while a handle is held, which leaves the existing session
            // as it is.
            if (card != null)
            {
                Log("已经连接了");
                return;
            }

            int ret = ScMotionApi.SCM_OpenProjectConfig(ConfigPath, ClientId, ref card);
            if (ret != 0)
            {
                var err = new StringBuilder(1024);
                // The capacity is passed with the 1024-character buffer so the call is told how
                // much room it has for the open error text.
                ScMotionApi.SCM_GetOpenErrorText(err, err.Capacity);
                Log($"连接失败，返回码 {ret}：{err}");
                // Cleared even if the ref call wrote a handle, so a failed open leaves the form
                // disconnected.
                card = null;
                return;
            }
            ret = ScMotionApi.SCM_RequestOwner(card);
            if (ret != 0)
            {
                Log($"取控制权失败，返回码 {ret}");
                // The card was opened but control was refused, so it is closed before the handle
                // is cleared, and the next connect starts again from the open.
                ScMotionApi.SCM_Close(card);
                card = null;
                return;
            }
            tmrPoll.Start();
            Log("连接成功，已取得控制权");
        }

        private void btnDisconnect_Click(object sender, EventArgs e) => Disconnect();

        // -------- 使能 / 下使能 / 故障复位 / 停止 --------
        // 使能：给轴供电、激活。
        private void btnPowerOn_Click(object sender, EventArgs e)
        {
            if (card == null) { Log("请先连接"); return; }
            int axis = (int)numAxis.Value;
            // The axis is read from the spinner (0 to 63) at click time. The return code is only
            // logged.
            int ret = ScMotionApi.SCM_AxisPower(card, axis, 1);
            Log($"使能 轴{axis}，返回码 {ret}");
        }

        // 下使能：释放轴 / 切断供电。
        private void btnPowerOff_Click(object sender, EventArgs e)
        {
            if (card == null) { Log("请先连接"); return; }
            int axis = (int)numAxis.Value;
            int ret = ScMotionApi.SCM_AxisPower(card, axis, 0);
            Log($"下使能 轴{axis}，返回码 {ret}");
        }

        private void btnReset_Click(object sender, EventArgs e)
        {
            if (card == null) { Log("请先连接"); return; }
            int axis = (int)numAxis.Value;
            int ret = ScMotionApi.SCM_AxisReset(card, axis);
            Log($"复位 轴{axis}，返回码 {ret}");
        }

        // 停止：让正在进行的运动停下来。
        private void btnStop_Click(object sender, EventArgs e)
        {
            if (card == null) { Log("请先连接"); return; }
            int axis = (int)numAxis.Value;
            int ret = ScMotionApi.SCM_AxisStop(card, axis);
            Log($"停止 轴{axis}，返回码 {ret}");
        }

        // -------- 状态轮询 --------
        private void tmrPoll_Tick(object sender, EventArgs e)
        {
            if (card == null) return;
            SCM_AXIS_STATUS s = default;
            // Status is read for the axis selected at each tick, so changing the spinner changes
            // which axis the labels describe.
            int ret = ScMotionApi.SCM_AxisGetStatus(card, (int)numAxis.Value, ref s);
            if (ret != 0)
            {
                // A failed read shows no status, rather than the empty one as 未使能 / 无故障.
                lblPowered.Text = lblFaulted.Text = "--";
                lblPowered.BackColor = lblFaulted.BackColor = Color.Gainsboro;
                lblInfo.Text = $"读取状态失败，返回码 {ret}";
                return;
            }
            lblPowered.Text = s.powered ? "已使能" : "未使能";
            lblPowered.BackColor = s.powered ? Color.LimeGreen : Color.Gainsboro;
            lblFaulted.Text = s.faulted ? "故障" : "无故障";
            lblFaulted.BackColor = s.faulted ? Color.OrangeRed : Color.Gainsboro;
            // F3 shows three decimals, for example a position of 12.5 appears as 12.500.
            lblInfo.Text = $"位置 {s.actualPosition:F3}   速度 {s.actualVelocity:F3}";
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e) => Disconnect();

        // -------- 点动 --------
        // 按钮按下（MouseDown）启动点动，松开（MouseUp）停止。
        // 按住时失去鼠标捕获（切换窗口、弹窗）就不会再有 MouseUp，所以 MouseCaptureChanged 也停止。

        private void btnJogPos_MouseDown(object sender, MouseEventArgs e) => StartJog(1);
        private void btnJogPos_MouseUp(object sender, MouseEventArgs e) => StopJog();
        private void btnJogNeg_MouseDown(object sender, MouseEventArgs e) => StartJog(-1);
        private void btnJogNeg_MouseUp(object sender, MouseEventArgs e) => StopJog();
        private void btnJog_MouseCaptureChanged(object sender, EventArgs e) => StopJog();

        // direction：1 正向，-1 反向。
        // 传入方向和速度后，轴会按该速度持续运动，直到收到停止命令（下面的 StopJog）。
        private void StartJog(int direction)
        {
            if (card == null) { Log("请先连接"); return; }
            // The flag is set before the jog call and stays set even if that call returns an
            // error, so a release still sends the stop.
            jogging = true;
            int axis = (int)numAxis.Value;
            double speed = (double)numSpeed.Value;     // 点动速度
            // The speed comes from the spinner, which ranges from 1 to 1000 with a default of 10.
            // The two trailing arguments are always 0 here.
            int ret = ScMotionApi.SCM_AxisJog(card, axis, direction, speed, 0, 0);
            Log($"点动 轴{axis} 方向{direction} 速度{speed}，返回码 {ret}");
        }

        // 参数改成 0 表示停止点动
        private void StopJog()
        {
            // Returns with no log line when no jog is active, so a repeated stop or a release
            // while disconnected does nothing.
            if (card == null || !jogging) return;
            jogging = false;
            int axis = (int)numAxis.Value;
            // The stop goes to the axis shown in the spinner at release time, read again here.
            int ret = ScMotionApi.SCM_AxisJog(card, axis, 0, 0, 0, 0);
            Log($"点动收手 轴{axis}，返回码 {ret}");
        }

        // -------- 断开 --------
        private void Disconnect()
        {
            if (card == null) return;
            // Polling stops first so that no tick reads status while the card is being released
            // and closed.
            tmrPoll.Stop();
            // Return codes are ignored during teardown, and the handle is cleared whatever they
            // are.
            ScMotionApi.SCM_AxisStop(card, (int)numAxis.Value);
            ScMotionApi.SCM_ReleaseOwner(card);
            ScMotionApi.SCM_Close(card);
            card = null;
            Log("已断开");
        }

        /// <summary>
        /// Each entry starts with the local time as HH:mm:ss and ends with CRLF, for example
        /// "14:03:07  已断开".
        /// </summary>
        private void Log(string text) => txtLog.AppendText($"{DateTime.Now:HH:mm:ss}  {text}\r\n");

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        // -------- 界面布局 --------
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            btnConnect = new Button();
            btnDisconnect = new Button();
            label1 = new Label();
            numAxis = new NumericUpDown();
            label2 = new Label();
            numSpeed = new NumericUpDown();
            btnPowerOn = new Button();
            btnPowerOff = new Button();
            btnReset = new Button();
            lblPowered = new Label();
            lblFaulted = new Label();
            btnJogNeg = new Button();
            btnJogPos = new Button();
            btnStop = new Button();
            lblInfo = new Label();
            txtLog = new TextBox();
            tmrPoll = new System.Windows.Forms.Timer(components);
            ((System.ComponentModel.ISupportInitialize)numAxis).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numSpeed).BeginInit();
            SuspendLayout();

            btnConnect.Location = new Point(16, 16);
            btnConnect.Name = "btnConnect";
            btnConnect.Size = new Size(100, 34);
            btnConnect.TabIndex = 0;
            btnConnect.Text = "连接";
            btnConnect.UseVisualStyleBackColor = true;
            btnConnect.Click += btnConnect_Click;

            btnDisconnect.Location = new Point(126, 16);
            btnDisconnect.Name = "btnDisconnect";
            btnDisconnect.Size = new Size(100, 34);
            btnDisconnect.TabIndex = 1;
            btnDisconnect.Text = "断开";
            btnDisconnect.UseVisualStyleBackColor = true;
            btnDisconnect.Click += btnDisconnect_Click;

            label1.AutoSize = true;
            label1.Location = new Point(16, 70);
            label1.Name = "label1";
            label1.Size = new Size(32, 17);
            label1.TabIndex = 2;
            label1.Text = "轴号";

            numAxis.Location = new Point(56, 66);
            numAxis.Maximum = 63;
            numAxis.Name = "numAxis";
            numAxis.Size = new Size(70, 23);
            numAxis.TabIndex = 3;

            label2.AutoSize = true;
            label2.Location = new Point(146, 70);
            label2.Name = "label2";
            label2.Size = new Size(56, 17);
            label2.TabIndex = 4;
            label2.Text = "点动速度";

            numSpeed.Location = new Point(216, 66);
            numSpeed.Maximum = 1000;
            numSpeed.Minimum = 1;
            numSpeed.Name = "numSpeed";
            numSpeed.Size = new Size(80, 23);
            numSpeed.TabIndex = 5;
            numSpeed.Value = 10;

            btnPowerOn.Location = new Point(16, 106);
            btnPowerOn.Name = "btnPowerOn";
            btnPowerOn.Size = new Size(100, 34);
            btnPowerOn.TabIndex = 6;
            btnPowerOn.Text = "使能";
            btnPowerOn.UseVisualStyleBackColor = true;
            btnPowerOn.Click += btnPowerOn_Click;

            btnPowerOff.Location = new Point(126, 106);
            btnPowerOff.Name = "btnPowerOff";
            btnPowerOff.Size = new Size(100, 34);
            btnPowerOff.TabIndex = 7;
            btnPowerOff.Text = "下使能";
            btnPowerOff.UseVisualStyleBackColor = true;
            btnPowerOff.Click += btnPowerOff_Click;

            btnReset.Location = new Point(236, 106);
            btnReset.Name = "btnReset";
            btnReset.Size = new Size(100, 34);
            btnReset.TabIndex = 8;
            btnReset.Text = "复位";
            btnReset.UseVisualStyleBackColor = true;
            btnReset.Click += btnReset_Click;

            lblPowered.BackColor = Color.Gainsboro;
            lblPowered.BorderStyle = BorderStyle.FixedSingle;
            lblPowered.Location = new Point(356, 106);
            lblPowered.Name = "lblPowered";
            lblPowered.Size = new Size(110, 34);
            lblPowered.TabIndex = 9;
            lblPowered.Text = "未使能";
            lblPowered.TextAlign = ContentAlignment.MiddleCenter;

            lblFaulted.BackColor = Color.Gainsboro;
            lblFaulted.BorderStyle = BorderStyle.FixedSingle;
            lblFaulted.Location = new Point(476, 106);
            lblFaulted.Name = "lblFaulted";
            lblFaulted.Size = new Size(110, 34);
            lblFaulted.TabIndex = 10;
            lblFaulted.Text = "无故障";
            lblFaulted.TextAlign = ContentAlignment.MiddleCenter;

            btnJogNeg.Location = new Point(16, 150);
            btnJogNeg.Name = "btnJogNeg";
            btnJogNeg.Size = new Size(100, 34);
            btnJogNeg.TabIndex = 11;
            btnJogNeg.Text = "反向点动";
            btnJogNeg.UseVisualStyleBackColor = true;
            btnJogNeg.MouseDown += btnJogNeg_MouseDown;
            btnJogNeg.MouseUp += btnJogNeg_MouseUp;
            btnJogNeg.MouseCaptureChanged += btnJog_MouseCaptureChanged;

            btnJogPos.Location = new Point(126, 150);
            btnJogPos.Name = "btnJogPos";
            btnJogPos.Size = new Size(100, 34);
            btnJogPos.TabIndex = 12;
            btnJogPos.Text = "正向点动";
            btnJogPos.UseVisualStyleBackColor = true;
            btnJogPos.MouseDown += btnJogPos_MouseDown;
            btnJogPos.MouseUp += btnJogPos_MouseUp;
            btnJogPos.MouseCaptureChanged += btnJog_MouseCaptureChanged;

            btnStop.Location = new Point(236, 150);
            btnStop.Name = "btnStop";
            btnStop.Size = new Size(100, 34);
            btnStop.TabIndex = 13;
            btnStop.Text = "停止";
            btnStop.UseVisualStyleBackColor = true;
            btnStop.Click += btnStop_Click;

            lblInfo.BackColor = Color.Gainsboro;
            lblInfo.BorderStyle = BorderStyle.FixedSingle;
            lblInfo.Location = new Point(356, 150);
            lblInfo.Name = "lblInfo";
            lblInfo.Size = new Size(230, 34);
            lblInfo.TabIndex = 14;
            lblInfo.Text = "--";
            lblInfo.TextAlign = ContentAlignment.MiddleLeft;

            txtLog.Location = new Point(16, 200);
            txtLog.Multiline = true;
            txtLog.Name = "txtLog";
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.Size = new Size(570, 214);
            txtLog.TabIndex = 15;

            tmrPoll.Interval = 200;
            tmrPoll.Tick += tmrPoll_Tick;

            AutoScaleDimensions = new SizeF(7F, 17F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(602, 430);
            Controls.Add(txtLog);
            Controls.Add(lblInfo);
            Controls.Add(btnStop);
            Controls.Add(btnJogPos);
            Controls.Add(btnJogNeg);
            Controls.Add(lblFaulted);
            Controls.Add(lblPowered);
            Controls.Add(btnReset);
            Controls.Add(btnPowerOff);
            Controls.Add(btnPowerOn);
            Controls.Add(numSpeed);
            Controls.Add(label2);
            Controls.Add(numAxis);
            Controls.Add(label1);
            Controls.Add(btnDisconnect);
            Controls.Add(btnConnect);
            Name = "Form1";
            Text = "轴使能与点动演示";
            FormClosing += Form1_FormClosing;
            ((System.ComponentModel.ISupportInitialize)numAxis).EndInit();
            ((System.ComponentModel.ISupportInitialize)numSpeed).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
