/*
 * Drives a WPF window that talks to an ECU over a serial port at 57600 baud, and exposes
 * connection state, version details, wheel measurements and fault codes as bindable properties.
 * The constructor wires everything together: three DispatcherTimers (port list every 5 s,
 * heartbeat every 3.5 s, measurement every 100 ms) and the Prism commands the view binds to. Each
 * exchange goes through the static SerialPortUtil helpers: send a command byte with a payload,
 * then read one reply. Most exchanges hold SerialPortUtil.locker so that request and reply pairs
 * from the timers and commands do not interleave. The heartbeat starts only after a connect
 * handshake succeeds, and measurement polling starts only from the measure command. All
 * user-visible text is chosen by the static langName through small per-language helper methods.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Diagnostics;
using ABSClient.utils;

namespace ABSClient.ViewModels
{
    /// <summary>
    /// The single view model for the main window. Each bindable property raises its change
    /// notification with a hand-written name string, so renaming a property also means updating the
    /// string passed to RaisePropertyChanged, or the view stops refreshing.
    /// </summary>
    public class MainWindowViewModel : BindableBase
    {
        // 通讯串口
        private SerialPort com;
        /// <summary>
        /// Port chosen in the view. It is read only when the connect command creates a new
        /// SerialPort, so changing it while connected has no effect until the port is closed and
        /// opened again.
        /// </summary>
        public string portName { get; set; }
        // 连接状态
        private bool isConnected;
        // 是否正在心跳通讯
        private bool isHeartBeating;
        // 重传次数标志数
        public int retryHBTime { get; set; }
        // 打开/关闭按钮内容
        private string connBtnTxt = "打开连接";
        /// <summary>
        /// The caption also acts as state for the language switch: changeLanguageCommand translates
        /// it by matching its exact current text, so any new caption must also be added to those
        /// switches.
        /// </summary>
        public string ConnBtnTxt {
            get { return connBtnTxt; }
            set { connBtnTxt = value;this.RaisePropertyChanged("ConnBtnTxt"); }
        }
        // 连接状态
        private string connectStatus = "未连接";
        /// <summary>
        /// Matched by exact string in changeLanguageCommand, like ConnBtnTxt. Its values come from
        /// getConnectStatus_Connected and getConnectStatus_disConnect.
        /// </summary>
        public string ConnectStatus {
            get { return connectStatus; }
            set { connectStatus = value; this.RaisePropertyChanged("ConnectStatus"); }
        }
        // 连接状态颜色
        private System.Windows.Media.Brush connectBrush = System.Windows.Media.Brushes.OrangeRed;
        /// <summary>
        /// OrangeRed while disconnected. It is set to #2196f3 after a matching handshake reply and
        /// back to OrangeRed on each teardown path: heartbeat loss, heartbeat exception and manual
        /// close.
        /// </summary>
        public System.Windows.Media.Brush ConnectBrush
        {
            get { return connectBrush; }
            set { connectBrush = value; this.RaisePropertyChanged("ConnectBrush"); }
        }
        // 不透明度
        private double onlineOpacity;
        /// <summary>
        /// Starts at the default 0, is set to 1 once the handshake succeeds, and goes back to 0 on
        /// each teardown.
        /// </summary>
        public double OnlineOpacity
        {
            get { return onlineOpacity; }
            set { onlineOpacity = value; this.RaisePropertyChanged("OnlineOpacity"); }
        }
        private string sysCode;
        /// <summary>
        /// SysCode, SysMode, SysVer and EcuType are filled only from the version reply read right
        /// after a successful handshake. Nothing here clears them on disconnect, so they keep the
        /// last unit's values.
        /// </summary>
        public string SysCode
        {
            get { return sysCode; }
            set { sysCode = value; this.RaisePropertyChanged("SysCode"); }
        }
        private string sysMode;
        public string SysMode
        {
            get { return sysMode; }
            set { sysMode = value; this.RaisePropertyChanged("SysMode"); }
        }
        private string sysVer;
        public string SysVer
        {
            get { return sysVer; }
            set { sysVer = value; this.RaisePropertyChanged("SysVer"); }
        }
        private string ecuType;
        public string EcuType
        {
            get { return ecuType; }
            set { ecuType = value; this.RaisePropertyChanged("EcuType"); }
        }
        /// <summary>
        /// Prefix naming axle index 0 to 2 on the measurement lines. Unlike most text helpers, it
        /// returns an empty string instead of Chinese text for an unknown language or an index
        /// outside 0 to 2.
        /// </summary>
        private string getMeasureAxlePosition(int index)
        {
            switch (langName)
            {
                case "zh-CN":
                    switch (index)
                    {
                        case 0: return "第一轴";
                        case 1: return "第二轴";
                        case 2: return "第三轴";
                        default: return "";
                    }
                case "en":
                    switch (index)
                    {
                        case 0: return "The first shaft:";
                        case 1: return "The second shaft:";
                        case 2: return "The third shaft:";
                        default: return "";
                    }
                default:
                    return "";
            }
        }
        // 故障个数
        private int errorCount;
        /// <summary>
        /// Set by getErrorCommand after each added fault, and to 0 when the unit reports no faults.
        /// </summary>
        public int ErrorCount
        {
            get { return errorCount; }
            set { errorCount = value; this.RaisePropertyChanged("ErrorCount"); }
        }
        // 通用标题栏
        private string title;
        public string Title
        {
            get { return title; }
            set { title = value; this.RaisePropertyChanged("Title"); }
        }
        /// <summary>
        /// Static, so every helper, including the static getErrorName, reads the same language. The
        /// constructor sets it to zh-CN. changeLanguageCommand only reads it, so it must already
        /// hold the new value when that command runs. Most helpers fall back to Chinese for values
        /// other than zh-CN and en.
        /// </summary>
        public static string langName { get; set; }
        // com列表
        private ObservableCollection<string> comNames;
        /// <summary>
        /// Replaced with a fresh collection every 5 s by the port refresh timer, but only while not
        /// connected.
        /// </summary>
        public ObservableCollection<string> COMNames
        {
            get { return comNames; }
            set { comNames = value; this.RaisePropertyChanged("COMNames"); }
        }
        private ObservableCollection<string> langList;
        public ObservableCollection<string> LangList
        {
            get { return langList; }
            set { langList = value; this.RaisePropertyChanged("LangList"); }
        }
        // 打开通讯口命令
        public DelegateCommand openConncetCommand { get; set; }
        // com选择改变命令
        public DelegateCommand<object> COMChangeCommand { get; set; }
        // 获取故障命令
        public DelegateCommand getErrorCommand { get; set; }
        // 清除故障命令
        public DelegateCommand clearErrorCommand { get; set; }
        // 开始测量
        public DelegateCommand dataMeasureCommand { get; set; }
        // 停止测量
        public DelegateCommand dataMeasureStopCommand { get; set; }
        // 切换语言命令
        public DelegateCommand changeLanguageCommand { get; set; }
        // 故障列表
        private ObservableCollection<string> errorItems;
        /// <summary>
        /// Rebuilt as a new collection when faults are reported, and cleared in place when none
        /// are.
        /// </summary>
        public ObservableCollection<string> ErrorItems
        {
            get { return errorItems; }
            set { errorItems = value; this.RaisePropertyChanged("ErrorItems"); }
        }
        // 数据列表
        private ObservableCollection<string> speedItems;
        /// <summary>
        /// Replaced with a new collection on each accepted measurement reply, so the list shows
        /// only the latest reading.
        /// </summary>
        public ObservableCollection<string> SpeedItems
        {
            get { return speedItems; }
            set { speedItems = value; this.RaisePropertyChanged("SpeedItems"); }
        }
        /// <summary>
        /// Each closure captures the local timers declared before it. The measure timer is created
        /// before the commands that start and stop it, and the heartbeat timer before the connect
        /// command that starts it, so this order has to stay.
        /// </summary>
        public MainWindowViewModel()
        {
            langName = "zh-CN";

            // 语言列表
            string[] langs = { "zh-CN", "en" };
            // Offers exactly the two language codes the text helpers translate.
            LangList = new ObservableCollection<string>();
            LangList.AddRange(langs);

            // 数据测量读取
            DispatcherTimer dataMeasureTimer = new DispatcherTimer();
            // Polls every 100 ms. It is started only by dataMeasureCommand, and stopped by the
            // stop command, the manual close path and both heartbeat teardown paths.
            dataMeasureTimer.Interval = TimeSpan.FromMilliseconds(100);
            dataMeasureTimer.Tick += new EventHandler(async (s, o) =>
            {
                // The tick only queues the serial exchange on the thread pool, so the UI thread
                // does not wait on the send and read.
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    // The same request as dataMeasureCommand: command 0x21 with a single 0xFA
                    // payload byte. Both places parse the reply identically, so a change to the
                    // reply layout must be made in both.
                    byte cid = 0x21;
                    byte[] pdat = { 0xFA };
                    // 串口正被其他收发占用时跳过本次
                    if (isConnected && System.Threading.Monitor.TryEnter(SerialPortUtil.locker))
                    try
                    {
                        // ready is cleared while the reply is read and set again afterwards, the
                        // pattern most exchanges in this class follow.
                        SerialPortUtil.sendCommand(cid, pdat);
                        SerialPortUtil.ready = false;
                        byte[] recv = SerialPortUtil.readAnswerCommon();
                        SerialPortUtil.ready = true;
                        System.Console.WriteLine("get measure:" + SerialPortUtil.bytesToHexString(recv));

                        // 解析数据
                        try
                        {
                            // The reply must carry 0x61 in byte 1. Data starts at index 3 and the
                            // parse reads up to index 29, so a shorter reply that passes this test
                            // throws IndexOutOfRangeException. The catch below logs it, and
                            // SpeedItems keeps only the lines added before the throw.
                            if (recv != null && recv.Length > 0 && recv[1] == 0x61)
                            {
                                // 车轮转速数据
                                SpeedItems = new ObservableCollection<string>();
                                for (int i = 0; i < 3; i++)
                                {
                                    // Each axle takes four bytes from index 3: the left speed
                                    // pair, then the right speed pair. Each pair is combined by
                                    // SerialPortUtil.ToShort and divided by 94. For i = 1 the left
                                    // pair is bytes 7 and 8, and a combined value of 940 shows as
                                    // 10 km/h.
                                    double leftSpeedTemp = SerialPortUtil.ToShort(recv[3 + i * 4], recv[3 + i * 4 + 1]) / 94;
                                    SpeedItems.Add(getMeasureAxlePosition(i) + getLeftWheelSpeedTxt() + leftSpeedTemp + "km/h");
                                    double rightSpeedTemp = SerialPortUtil.ToShort(recv[3 + i * 4 + 2], recv[3 + i * 4 + 3]) / 94;
                                    SpeedItems.Add(getMeasureAxlePosition(i) + getRightWheelSpeedTxt() + rightSpeedTemp + "km/h");
                                }
                                // 传感器转速电压数据
                                for (int i = 0; i < 3; i++)
                                {
                                    // Sensor voltages follow the 12 speed bytes, four per axle
                                    // starting at index 15, each byte times 20 mV; a byte of 50
                                    // gives 1000 mV. In each pair the first byte is shown as the
                                    // minimum and the second as the maximum.
                                    int minSensorTemp = recv[3 + 12 + i * 4] * 20;
                                    int maxLeftSensorTemp = recv[3 + 12 + i * 4 + 1] * 20;
                                    SpeedItems.Add(getMeasureAxlePosition(i) + getLeftWheelSensorMaxVoltage() + maxLeftSensorTemp + getMeasureVoltageTxt() + minSensorTemp + "mV。");
                                    int minRightSensorTemp = recv[3 + 12 + i * 4 + 2] * 20;
                                    int maxRightSensorTemp = recv[3 + 12 + i * 4 + 3] * 20;
                                    SpeedItems.Add(getMeasureAxlePosition(i) + getRightWheelSensorMaxVoltage() + maxRightSensorTemp + getMeasureVoltageTxt() + minRightSensorTemp + "mV。");
                                }
                                // ecu电源
                                double ecuPowerTemp = recv[3 + 12 + 12] * 0.141;
                                // Index 27 is the ECU supply and index 28 the power switch, each
                                // byte times 0.141 V, so a byte of 100 shows about 14.1 V.
                                SpeedItems.Add(getMeasureECUVoltageTxt() + ecuPowerTemp + "V");
                                // 电源开关
                                double powerSwitchTemp = recv[3 + 12 + 12 + 1] * 0.141;
                                SpeedItems.Add(getMeasurePowerSwitchTxt() + powerSwitchTemp + "V");
                                // 灯状态
                                switch (recv[3 + 12 + 12 + 2])
                                {
                                    // Index 29 is the light state: 0 adds the off text, 32 adds
                                    // the on text, and any other value adds no line.
                                    case 0:
                                        SpeedItems.Add(getMeasureLightStatusOffTxt());
                                        break;
                                    case 32:
                                        SpeedItems.Add(getMeasureLightStatusOnTxt());
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Parse errors are only logged. The finally block below still runs and
                            // releases the lock.
                            System.Console.WriteLine(e.Message);
                            System.Console.WriteLine(e.StackTrace);
                        }
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(SerialPortUtil.locker);
                    }
                });
            });
            // Stops only the polling timer. A poll already queued on the thread pool still
            // completes its exchange.
            dataMeasureStopCommand = new DelegateCommand(() =>
            {
                dataMeasureTimer.Stop();
            });
            // 切换语言
            changeLanguageCommand = new DelegateCommand(() =>
            {
                // The view's resources switch first. The two captions below are plain strings set
                // from code, so they are translated separately by matching their current text.
                LanguageManager.Instance.ChangeLanguage(new CultureInfo(langName));

                switch (langName)
                {
                    case "zh-CN":
                        // 连接状态
                        switch (ConnectStatus)
                        {
                            case "Connected":
                                ConnectStatus = "已连接";
                                break;
                            case "Disconnect":
                                ConnectStatus = "未连接";
                                break;
                            default:
                                break;
                        }
                        // 按钮状态
                        switch (ConnBtnTxt)
                        {
                            case "Open":
                                ConnBtnTxt = "打开连接";
                                break;
                            case "Close":
                                ConnBtnTxt = "关闭连接";
                                break;
                            default:
                                break;
                        }
                        break;
                    case "en":
                        // 连接状态
                        switch (ConnectStatus)
                        {
                            case "已连接":
                                ConnectStatus = "Connected";
                                break;
                            case "未连接":
                                ConnectStatus = "Disconnect";
                                break;
                            default:
                                break;
                        }
                        // 按钮状态
                        switch (ConnBtnTxt)
                        {
                            case "打开连接":
                                ConnBtnTxt = "Open";
                                break;
                            case "关闭连接":
                                ConnBtnTxt = "Close";
                                break;
                            default:
                                break;
                        }
                        break;
                    default:
                        break;
                }
            });
            // 开始测量
            dataMeasureCommand = new DelegateCommand(() =>
            {
                // Runs one measurement synchronously on the UI thread while holding the port lock,
                // then starts the 100 ms timer. If the port is closed or isConnected is false,
                // nothing is sent and the timer is not started.
                lock (SerialPortUtil.locker)
                if (SerialPortUtil.connect != null)
                    if (SerialPortUtil.connect.IsOpen)
                    {
                        byte cid = 0x21;
                        byte[] pdat = { 0xFA };
                        if (isConnected)
                        {
                            SerialPortUtil.sendCommand(cid, pdat);
                            SerialPortUtil.ready = false;
                            byte[] recv = SerialPortUtil.readAnswerCommon();
                            SerialPortUtil.ready = true;
                            System.Console.WriteLine("get measure:" + SerialPortUtil.bytesToHexString(recv));

                            // 解析数据
                            try
                            {
                                // Parsed exactly as in the timer tick above, with the same byte
                                // offsets and scaling.
                                if (recv != null && recv.Length > 0 && recv[1] == 0x61)
                                {
                                    // 车轮转速数据
                                    SpeedItems = new ObservableCollection<string>();
                                    for (int i = 0; i < 3; i++)
                                    {
                                        double leftSpeedTemp = SerialPortUtil.ToShort(recv[3 + i * 4], recv[3 + i * 4 + 1]) / 94;
                                        SpeedItems.Add(getMeasureAxlePosition(i) + getLeftWheelSpeedTxt() + leftSpeedTemp + "km/h");
                                        double rightSpeedTemp = SerialPortUtil.ToShort(recv[3 + i * 4 + 2], recv[3 + i * 4 + 3]) / 94;
                                        SpeedItems.Add(getMeasureAxlePosition(i) + getRightWheelSpeedTxt() + rightSpeedTemp + "km/h");
                                    }
                                    // 传感器转速电压数据
                                    for (int i = 0; i < 3; i++)
                                    {
                                        int minSensorTemp = recv[3 + 12 + i * 4] * 20;
                                        int maxLeftSensorTemp = recv[3 + 12 + i * 4 + 1] * 20;
                                        SpeedItems.Add(getMeasureAxlePosition(i) + getLeftWheelSensorMaxVoltage() + maxLeftSensorTemp + getMeasureVoltageTxt() + minSensorTemp + "mV。");
                                        int minRightSensorTemp = recv[3 + 12 + i * 4 + 2] * 20;
                                        int maxRightSensorTemp = recv[3 + 12 + i * 4 + 3] * 20;
                                        SpeedItems.Add(getMeasureAxlePosition(i) + getRightWheelSensorMaxVoltage() + maxRightSensorTemp + getMeasureVoltageTxt() + minRightSensorTemp + "mV。");
                                    }
                                    // ecu电源
                                    double ecuPowerTemp = recv[3 + 12 + 12] * 0.141;
                                    SpeedItems.Add(getMeasureECUVoltageTxt() + ecuPowerTemp + "V");
                                    // 电源开关
                                    double powerSwitchTemp = recv[3 + 12 + 12 + 1] * 0.141;
                                    SpeedItems.Add(getMeasurePowerSwitchTxt() + powerSwitchTemp + "V");
                                    // 灯状态
                                    switch (recv[3 + 12 + 12 + 2])
                                    {
                                        case 0:
                                            SpeedItems.Add(getMeasureLightStatusOffTxt());
                                            break;
                                        case 32:
                                            SpeedItems.Add(getMeasureLightStatusOnTxt());
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                System.Console.WriteLine(e.Message);
                                System.Console.WriteLine(e.StackTrace);
                            }
                            // The timer starts after this first reading even when parsing threw,
                            // because the catch above only logs.
                            dataMeasureTimer.Start();
                        }
                    }
            });
            // 车辆心跳线程
            DispatcherTimer heartBeatTimer = new DispatcherTimer();
            // The heartbeat fires every 3.5 s. It is started by a successful handshake and stopped
            // by any teardown.
            heartBeatTimer.Interval = TimeSpan.FromSeconds(3.5);
            heartBeatTimer.Tick += new EventHandler(async (s, o) => {
                // Runs on the thread pool. Unlike the measurement tick, it takes the full lock, so
                // a heartbeat waits behind a running exchange instead of being skipped.
                Task.Factory.StartNew(() =>
                {
                    lock (SerialPortUtil.locker)
                    try
                    {
                        // Checked inside the lock, so a heartbeat queued behind an earlier
                        // heartbeat's teardown sends nothing.
                        if (isConnected == false || SerialPortUtil.connect == null)
                        {
                            return;
                        }
                        isHeartBeating = true;
                        // Command 0x3E with no payload. Only whether any reply arrives is checked,
                        // not its content.
                        SerialPortUtil.sendCommand(0x3E, null);
                        SerialPortUtil.ready = false;
                        byte[] recv = SerialPortUtil.readAnswerCommon();
                        if (recv == null || recv.Length == 0)
                        {
                            // retryHBTime counts consecutive empty replies. Because of the
                            // pre-increment, the third miss in a row (value 3) tears the
                            // connection down. Any non-empty reply resets the count to 0 below.
                            if ((retryHBTime += 1) > 2)
                            {
                                // The teardown matches the manual close path except that no close
                                // command is sent. The UI properties are assigned from this worker
                                // thread.
                                SerialPortUtil.connect.Close();
                                SerialPortUtil.connect = null;
                                isConnected = false;
                                ConnectStatus = getConnectStatus_disConnect();
                                ConnBtnTxt = getConnBtnTxt_open();
                                ConnectBrush = Brushes.OrangeRed;
                                OnlineOpacity = 0;
                                Console.WriteLine("关闭成功");
                                heartBeatTimer.Stop();
                                dataMeasureTimer.Stop();
                            }
                        }
                        else
                        {
                            retryHBTime = 0;
                        }
                        isHeartBeating = false;
                        SerialPortUtil.ready = true;
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any exception during the exchange is handled as a lost connection, with
                        // the same teardown as repeated missed replies.
                        Console.WriteLine(ex.Message);
                        Console.WriteLine(ex.StackTrace);
                        SerialPortUtil.connect.Close();
                        SerialPortUtil.connect = null;
                        isConnected = false;
                        ConnectStatus = getConnectStatus_disConnect();
                        ConnBtnTxt = getConnBtnTxt_open();
                        ConnectBrush = Brushes.OrangeRed;
                        OnlineOpacity = 0;
                        Console.WriteLine("关闭成功");
                        heartBeatTimer.Stop();
                        dataMeasureTimer.Stop();
                    }
                });
            });
            // 打开通讯口命令
            openConncetCommand = new DelegateCommand(() => 
            {
                // isConnected is raised before the attempt. It is cleared again when opening the
                // port throws or when the handshake reply is three bytes or shorter.
                isConnected = true;
                // && binds tighter than ||, so this reads connect == null || (closed && port name
                // set). With no connection, the open branch runs even if portName is empty, and
                // any exception from creating or opening the port is caught below. An open
                // connection goes to the close branch, so this command toggles.
                if (SerialPortUtil.connect == null || SerialPortUtil.connect.IsOpen == false && !string.IsNullOrEmpty(portName))
                {
                    try
                    {
                        // 57600 baud; the other port settings keep the SerialPort defaults.
                        com = new SerialPort(portName, 57600);
                        com.Open();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("设备连接异常" + e.Message);
                        Console.WriteLine("设备连接异常分析" + e.StackTrace);
                        isConnected = false;
                        return;
                    }
                    // 先尝试连接
                    if (com.IsOpen)
                    {
                        // Handshake: command 0xFC with payload CA A5 must be answered with DA AA
                        // 55 in bytes 1 to 3. This exchange uses readConnectAnswerCommon instead
                        // of readAnswerCommon and runs without the port lock.
                        isHeartBeating = false;
                        SerialPortUtil.ready = true;
                        // Must be assigned before the handshake, because the heartbeat, the fault
                        // commands and the measure command all test SerialPortUtil.connect, not
                        // com.
                        SerialPortUtil.connect = com;
                        byte cid = 0xFC;
                        byte[] pdat = { 0xCA, 0xA5 };
                        SerialPortUtil.sendCommand(cid, pdat);
                        byte[] recv = SerialPortUtil.readConnectAnswerCommon();
                        if (recv != null && recv.Length > 3)
                        {
                            // 通讯成功
                            if (recv[1] == 0xDA && recv[2] == 0xAA && recv[3] == 0x55)
                            {
                                ConnectStatus = getConnectStatus_Connected();
                                BrushConverter converter = new BrushConverter();
                                ConnectBrush = (Brush)converter.ConvertFromString("#2196f3");
                                OnlineOpacity = 1;
                                Console.WriteLine("连接成功");
                                ConnBtnTxt =getConnBtnTxt_close();
                                // The heartbeat starts only after a matching handshake reply. A
                                // reply with the wrong bytes leaves the status texts and timers
                                // unchanged.
                                heartBeatTimer.Start();
                                // 读版本号
                                cid = 0x1A;
                                pdat = new byte[] { 0x8C };
                                // Version request 0x1A with payload 0x8C. The reply is used only
                                // if it echoes 0x8C at index 2 and has at least 7 bytes.
                                SerialPortUtil.sendCommand(cid, pdat);
                                SerialPortUtil.ready = false;
                                recv = SerialPortUtil.readAnswerCommon();
                                System.Console.WriteLine("版本回复:" + SerialPortUtil.bytesToHexString(recv));
                                SerialPortUtil.ready = true;
                                if (recv != null && recv.Length > 6 && recv[2] == 0x8C)
                                {
                                    // Index 3 selects the supply text: 0x0A shows 24V and 0x0C
                                    // shows 12V. Any other value leaves SysCode as it was.
                                    byte sysCodeTemp = recv[3];
                                    switch (sysCodeTemp)
                                    {
                                        case 0x0A:
                                            SysCode = "24V";
                                            break;
                                        case 0x0C:
                                            SysCode = "12V";
                                            break;
                                        default:
                                            break;
                                    }
                                    // Index 4 selects the mode text: 0x22 gives 2S2M and 0x42
                                    // gives 4S2M. Any other value leaves SysMode unchanged.
                                    byte sysModeTemp = recv[4];
                                    switch (sysModeTemp)
                                    {
                                        case 0x22:
                                            SysMode = "2S2M";
                                            break;
                                        case 0x42:
                                            SysMode = "4S2M";
                                            break;
                                        default:
                                            break;
                                    }
                                    // Index 5 packs the version into nibbles, high before the dot
                                    // and low after. So 0x12 shows V1.2 and 0x1A shows V1.10,
                                    // since each nibble prints in decimal.
                                    byte ver = (byte)(recv[5] >> 4);
                                    byte main = (byte)(recv[5] & 0x0F);
                                    SysVer = "V" + ver.ToString() + "." + main.ToString();
                                    // 读Ecu类型
                                    EcuType = getEcuTypeByRes(recv[6]);
                                }
                            }
                        }
                        else
                        {
                            // 通讯失败
                            Console.WriteLine("没有响应");
                            // A reply of three bytes or fewer counts as no response, and the port
                            // that was just opened is closed.
                            com.Close();
                            isConnected = false;
                        }
                    }
                    else
                    {
                        Console.WriteLine("连接失败");
                        com.Close();
                    }
                }
                else
                {
                    //  关闭前先主动发送一条关闭命令
                    ConnBtnTxt = getConnBtnTxt_open();
                    // Close path: command 0x82 with no payload is sent, and its reply is read
                    // before the port is closed. This path does not take the port lock, and the
                    // reply is not checked.
                    byte cid = 0x82;
                    byte[] pdat = null;
                    SerialPortUtil.sendCommand(cid, pdat);
                    byte[] recv = SerialPortUtil.readAnswerCommon();

                    // 关闭
                    isConnected = false;
                    // With the timers stopped, isConnected false and connect null, any heartbeat
                    // or measurement tick that still runs finds nothing to send.
                    if (heartBeatTimer.IsEnabled)
                    {
                        heartBeatTimer.Stop();
                    }
                    SerialPortUtil.connect.Close();
                    SerialPortUtil.connect = null;
                    ConnectStatus = getConnectStatus_disConnect();
                    ConnectBrush = Brushes.OrangeRed;
                    OnlineOpacity = 0;
                    dataMeasureTimer.Stop();
                    Console.WriteLine("关闭成功");
                }
            });
            // 获取故障命令
            getErrorCommand = new DelegateCommand(() =>
            {
                // Fault read: command 0x18 with payload 02 FF FF. Nothing is sent without an open
                // port or when isConnected is false.
                if (SerialPortUtil.connect == null || !SerialPortUtil.connect.IsOpen)
                {
                    return;
                }
                byte cid = 0x18;
                byte[] pdat = { 0x02, 0xFF, 0xFF };
                lock (SerialPortUtil.locker)
                if (isConnected)
                {
                    SerialPortUtil.sendCommand(cid, pdat);
                    SerialPortUtil.ready = false;
                    byte[] recv = SerialPortUtil.readAnswerCommon();
                    SerialPortUtil.ready = true;
                    System.Console.WriteLine("get error:" + SerialPortUtil.bytesToHexString(recv));
                    // Reply layout: byte 1 must be 0x58, byte 2 is the fault count N, then N
                    // three-byte records from index 3. The length test requires index 3N + 2, the
                    // last byte of the last record, to exist. For N = 2 the records are bytes 3–5
                    // and 6–8, so the reply needs at least 9 bytes.
                    if (recv != null && recv.Length > 2 && recv.Length > recv[2] * 3 + 2 && recv[1] == 0x58)
                    {
                        if (recv[2] > 0)
                        {
                            // The list is rebuilt from scratch, so faults the unit no longer
                            // reports disappear on the next read.
                            ErrorItems = new ObservableCollection<string>();
                            for (int i = 0; i < recv[2]; i++)
                            {
                                int tempIndex = i + 1;
                                // 故障位置
                                string errorName = "";
                                // 是否历史故障
                                byte temp = recv[tempIndex * 3 + 1];
                                // Record byte 1 splits into a high-nibble status and a low-nibble
                                // fault type. Status bit 0x8 appends the occurrence count from
                                // record byte 2, and bit 0x4 prefixes the historical label. For
                                // 0xC3, status 0xC sets both bits and the type is 3.
                                byte status = (byte)(temp >> 4);
                                int isHistory = (status & 0x8) == 0x8 ? 1 : 0;
                                int isLastCommunication = (status & 0x4) == 0x4 ? 1 : 0;
                                if(isLastCommunication == 1) {
                                    errorName += getHistoryErrorName();
                                }
                                // SID
                                int sid = recv[tempIndex * 3 + 0];//data
                                // Record byte 0 names the component. Ids 1–6 are wheel sensors: id
                                // 3 is odd, so left, on axle ceil(3/2) = 2. Ids 7–12 are solenoid
                                // valves shifted by 6: id 10 gives axle ceil(4/2) = 2, and it is
                                // right because 10 is even. Ids 70–75 are brake wear sensors
                                // shifted by 69, with the side taken from the unshifted id. Ids
                                // 251 and 254 name the supply and the controller, and any other id
                                // adds no component text.
                                if (sid > 0 && sid < 7)
                                {
                                    errorName += this.getErrorAxleName1(sid);
                                    errorName += getLeftOrRightByData(sid);
                                }
                                else if (sid > 6 && sid < 13)
                                {
                                    errorName += getErrorAxleName1(sid - 6);
                                    errorName += getLeftOrRightBySolenoidValve(sid);
                                }
                                else if (sid > 69 && sid < 76)
                                {
                                    errorName += getErrorAxleName1(sid - 69);
                                    errorName += getLeftOrRightByBrakeWear(sid);
                                }
                                else if (sid == 251)
                                {
                                    errorName += getPowerSupplyName();
                                }
                                else if (sid == 254)
                                {
                                    errorName += getEcuControllerName();
                                }
                                // 故障类型
                                byte rid = (byte)(temp & 0xF);
                                // Types 0–13 have text. For 14 and 15, getErrorName returns null,
                                // which concatenates as an empty string and leaves only the dash.
                                errorName += "-" + getErrorName(rid);
                                if (isHistory == 1)
                                {
                                    errorName += "-" + recv[tempIndex * 3 + 2] +getErrorTimeTxt();
                                }
                                // 增加
                                ErrorItems.Add(errorName);
                                // 个数
                                ErrorCount = ErrorItems.Count;
                            }
                        }
                        else
                        {
                            // 无
                            if (ErrorItems == null)
                            {
                                // When the unit reports zero faults the list is emptied, and it is
                                // created if this is the first read.
                                ErrorItems = new ObservableCollection<string>() { };
                                ErrorCount = 0;
                            }
                            else
                            {
                                ErrorItems.Clear();
                                ErrorCount = 0;
                            }
                        }
                    }
                }
            });
            // 清除故障命令
            clearErrorCommand = new DelegateCommand(() => 
            {
                if (SerialPortUtil.connect == null || !SerialPortUtil.connect.IsOpen)
                {
                    return;
                }
                // Clear command 0x14 with payload FF FF, sent under the port lock. The reply is
                // read but not checked. The lock is released before getErrorCommand runs, and that
                // command takes it again.
                byte cid = 0x14;
                byte[] pdat = { 0xFF, 0xFF };
                lock (SerialPortUtil.locker)
                {
                    SerialPortUtil.sendCommand(cid, pdat);
                    SerialPortUtil.ready = false;
                    byte[] recv = SerialPortUtil.readAnswerCommon();
                    SerialPortUtil.ready = true;
                }
                getErrorCommand.Execute();// 及时刷新
            });
            // 定时器刷新
            System.Console.WriteLine("load");
            Title = "123";
            // Refreshes the port list every 5 s. COMNames is not filled at startup, so the first
            // list appears only after the first tick.
            DispatcherTimer timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            timer.Tick += new EventHandler(async (s, o) => {
                string[] tempNames = SerialPort.GetPortNames();
                // This loop variable hides the portName property only inside the loop, and is used
                // only for logging.
                foreach (string portName in tempNames)
                {
                    System.Console.WriteLine("prot:" + portName);
                }
                if (!isConnected)
                {
                    COMNames = new System.Collections.ObjectModel.ObservableCollection<string>();
                    COMNames.AddRange(tempNames);
                }
            });
            timer.Start();
        }
        /// <summary>
        /// Maps the low nibble of a fault status byte (0–13) to text. It returns null for any other
        /// value and for languages other than zh-CN and en. It is static, unlike the other helpers,
        /// but still depends on the static langName.
        /// </summary>
        public static string getErrorName(int num)
        {
            switch (langName)
            {
                case "zh-CN":
                    switch (num)
                    {
                        case 0: return "数据有效，但高于正常操作范围（如发动机过热）";
                        case 1: return "数据有效，但低于正常的操作范围（如发动机机油压力过低）";
                        case 2: return "数据不稳定、断续或不正确";
                        case 3: return "电压高于正常值或高电压短路";
                        case 4: return "电压低于正常值或低电压短路";
                        case 5: return "电流低于正常值或断路";
                        case 6: return "电流高于正常值或对地短路";
                        case 7: return "机械系统响应不正确";
                        case 8: return "异常频率、脉冲宽度或周期";
                        case 9: return "更新速度异常";
                        case 10: return "异常的变化率";
                        case 11: return "无法识别的故障模式";
                        case 12: return "坏的智能设备或部件";
                        case 13: return "校准输出";
                        default: return null;
                    }
                case "en":
                    switch (num)
                    {
                        case 0: return "Data valid but above normal operating range (e.g. engine overheating)";
                        case 1: return "Data valid, but below normal operating range (e.g. low engine oil pressure)";
                        case 2: return "Data is unstable, intermittent, or incorrect";
                        case 3: return "Voltage higher than normal or high voltage short circuit";
                        case 4: return "The voltage is lower than normal or low voltage short-circuit";
                        case 5: return "Current is lower than normal or disconnected";
                        case 6: return "Current higher than normal or short circuit to ground";
                        case 7: return "Mechanical system is not responding correctly";
                        case 8: return "Abnormal frequency, pulse width, or period";
                        case 9: return "Update rate anomaly";
                        case 10: return "Abnormal rate of change";
                        case 11: return "Unrecognized error mode";
                        case 12: return "Bad smart device or component";
                        case 13: return "Calibration output";
                        default: return null;
                    }
                default:
                    return null;
            }
        }
        // 获取连接状态下的 已连接/Connected
        private string getConnectStatus_Connected()
        {
            // This helper and the three after it fall back to Chinese for unknown languages. Their
            // outputs must match the exact strings changeLanguageCommand compares against, or
            // language switching stops translating the captions.
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "已连接";
                case "en":
                    return "Connected";
                default:
                    return "已连接";
            }
        }
        // 获取连接状态下的 未连接/Disconnect
        private string getConnectStatus_disConnect()
        {
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "未连接";
                case "en":
                    return "Disconnect";
                default:
                    return "未连接";
            }
        }
        // 获取通讯口开启状态下按钮文本
        private string getConnBtnTxt_open()
        {
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "打开连接";
                case "en":
                    return "Open";
                default:
                    return "打开连接";
            }
        }
        // 获取通讯口关闭状态下按钮文本
        private string getConnBtnTxt_close()
        {
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "关闭连接";
                case "en":
                    return "Close";
                default:
                    return "关闭连接";
            }
        }
        // 获取车轮左轮转速
        private string getLeftWheelSpeedTxt()
        {
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "左轮转速=";
                case "en":
                    return "Left wheel speed=";
                default:
                    return "左轮转速=";
            }
        }
        // 获取车轮右轮转速
        private string getRightWheelSpeedTxt()
        {
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "右轮转速=";
                case "en":
                    return "Right wheel speed=";
                default:
                    return "右轮转速=";
            }
        }
        // 获取左轮传感器转速最大电压Max/Min
        private string getLeftWheelSensorMaxVoltage()
        {
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "左轮传感器最大电压=";
                case "en":
                    return "Left sensor max voltage=";
                default:
                    return "左轮传感器最大电压=";
            }
        }
        // 获取右轮传感器转速最大电压Max/Min
        private string getRightWheelSensorMaxVoltage()
        {
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "右轮传感器最大电压=";
                case "en":
                    return "Right sensor max voltage=";
                default:
                    return "右轮传感器最大电压=";
            }
        }
        // 获取电压频率Max/Min
        private string getMeasureVoltageTxt()
        {
            // Joins the maximum and minimum on one line, so it opens with the unit of the
            // preceding maximum. A line is built as maximum text + 1000 + this text + 600 + mV。.
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "mV,最小电压=";
                case "en":
                    return "mV, min voltage=";
                default:
                    return "mV,最小电压=";
            }
        }
        // 获取ECU
        private string getMeasureECUVoltageTxt()
        {
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "ECU电源电压=";
                case "en":
                    return "ECU power voltage=";
                default:
                    return "ECU电源电压=";
            }
        }
        // 获取打开电源
        private string getMeasurePowerSwitchTxt()
        {
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "蓄电池开关=";
                case "en":
                    return "power switch voltage=";
                default:
                    return "蓄电池开关=";
            }
        }
        // 获取打开灯
        private string getMeasureLightStatusOnTxt()
        {
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "灯状态=开";
                case "en":
                    return "light status = On";
                default:
                    return "灯状态=开";
            }
        }
        // 获取关闭灯
        private string getMeasureLightStatusOffTxt()
        {
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "灯状态=关";
                case "en":
                    return "Light status = Off";
                default:
                    return "灯状态=关";
            }
        }
        // 获取次/times
        private string getErrorTimeTxt()
        {
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "次";
                case "en":
                    return "times";
                default:
                    return "次";
            }
        }
        // 获取ECU类型
        private string getEcuTypeByRes(byte type)
        {
            // Unknown ECU types and unknown languages both fall back to the raw byte in decimal,
            // so 0x04 shows as 4.
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    switch (type)
                    {
                        case 0x02:
                            return "基本型";
                        case 0x06:
                            return "带压力监控型";
                        case 0x0A:
                            return "带刹车片磨损报警";
                        case 0x0C:
                            return "带刹车片磨损报警和压力监控型";
                        default:
                            return type.ToString();
                    }
                case "en":
                    switch (type)
                    {
                        case 0x02:
                            return "Basic";
                        case 0x06:
                            return "Pressure Monitor";
                        case 0x0A:
                            return "Brake Pad Wear Alarm";
                        case 0x0C:
                            return "Pressure Monitor And Brake Wear Alarm";
                        default:
                            return type.ToString();
                    }
                default:
                    return type.ToString();
            }
        }
        // 获取历史故障-名称
        private string getHistoryErrorName()
        {
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "历史故障 - ";
                case "en":
                    return "Historical Error - ";
                default:
                    return "历史故障 - ";
            }
        }
        // 获取故障轴名
        private string getErrorAxleName1(int number)
        {
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    // Two ids per axle: 1 and 2 give axle 1, and 3 and 4 give axle 2. Callers pass
                    // ids already shifted into 1–6.
                    return "第" + Math.Ceiling(number / 2.0) + "轴";
                case "en":
                    return "No." + Math.Ceiling(number / 2.0) + "axle";
                default:
                    return "第" + Math.Ceiling(number / 2.0) + "轴";
            }
        }
        // 获取备注-数据
        private string getLeftOrRightByData(int sid)
        {
            // The side comes from parity only: even is right and odd is left. Negative ids return
            // an empty string, and callers pass only 1–6.
            if (sid < 0)
            {
                return "";
            }
            string tempTxt = "";
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    if (sid % 2 == 0)
                    {
                        tempTxt += "右";
                    }
                    else
                    {
                        tempTxt += "左";
                    }
                    tempTxt += "轮传感器";
                    break;
                case "en":
                    if (sid % 2 == 0)
                    {
                        tempTxt += "Right";
                    }
                    else
                    {
                        tempTxt += "Left";
                    }
                    tempTxt += "wheel sensor";
                    break;
                default:
                    if (sid % 2 == 0)
                    {
                        tempTxt += "右";
                    }
                    else
                    {
                        tempTxt += "左";
                    }
                    tempTxt += "轮传感器";
                    break;
            }
            return tempTxt;
        }
        // 获取备注-电磁阀
        private string getLeftOrRightBySolenoidValve(int sid)
        {
            // Called with the unshifted id 7–12, so 7 is left and 8 is right, while the axle uses
            // id − 6.
            if (sid < 0)
            {
                return "";
            }
            string tempTxt = "";
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    if (sid % 2 == 0)
                    {
                        tempTxt += "右";
                    }
                    else
                    {
                        tempTxt += "左";
                    }
                    tempTxt += "轮电磁阀";
                    break;
                case "en":
                    if (sid % 2 == 0)
                    {
                        tempTxt += "Right";
                    }
                    else
                    {
                        tempTxt += "Left";
                    }
                    tempTxt += "wheel solenoid valve";
                    break;
                default:
                    if (sid % 2 == 0)
                    {
                        tempTxt += "右";
                    }
                    else
                    {
                        tempTxt += "左";
                    }
                    tempTxt += "轮电磁阀";
                    break;
            }
            return tempTxt;
        }
        // 获取备注-刹车片
        private string getLeftOrRightByBrakeWear(int sid)
        {
            // Called with the unshifted id 70–75, so 70 is right and 71 is left, while the axle
            // uses id − 69.
            if (sid < 0)
            {
                return "";
            }
            string tempTxt = "";
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    if (sid % 2 == 0)
                    {
                        tempTxt += "右";
                    }
                    else
                    {
                        tempTxt += "左";
                    }
                    tempTxt += "刹车片磨损传感器";
                    break;
                case "en":
                    if (sid % 2 == 0)
                    {
                        tempTxt += "Right";
                    }
                    else
                    {
                        tempTxt += "Left";
                    }
                    tempTxt += "brake wear sensor";
                    break;
                default:
                    if (sid % 2 == 0)
                    {
                        tempTxt += "右";
                    }
                    else
                    {
                        tempTxt += "左";
                    }
                    tempTxt += "刹车片磨损传感器";
                    break;
            }
            return tempTxt;
        }
        /// <summary>
        /// Component text for fault id 251, with Chinese as the fallback.
        /// </summary>
        private string getPowerSupplyName()
        {
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "供电电源";
                case "en":
                    return "Power Source";
                default:
                    return "供电电源";
            }
        }
        /// <summary>
        /// Component text for fault id 254, with Chinese as the fallback.
        /// </summary>
        private string getEcuControllerName()
        {
            switch (MainWindowViewModel.langName)
            {
                case "zh-CN":
                    return "ECU控制器";
                case "en":
                    return "ECU Controller";
                default:
                    return "ECU控制器";
            }
        }
    }
}
