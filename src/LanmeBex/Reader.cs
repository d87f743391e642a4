/*
 * Provides the abstract base for RFID readers: subclasses supply the transport operations, and
 * public wrappers pass each OpFaidedException to CheckExcepion, which counts errors, may reopen
 * the reader and replay recorded settings, and escalates bursts to HardwareAlertException.
 * Settings sit in a lazily built key table with validating filters, and each successful ParamSet__
 * is recorded for replay. StartReading runs a background thread that polls Read or the fast-read
 * buffer, optionally gated by a GPI trigger state machine, and raises the reading events until
 * StopReading. Static Create overloads probe hardware and map board, module and antenna count to a
 * subclass, while other static helpers send framed configuration and firmware commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using ModuleLibrary;
using LanmeBex.CustomCmd;
using LanmeBex.Gen2;
using LanmeBex.ISO180006b;
using System.IO;
using System.Diagnostics;

namespace LanmeBex
{
    /// <summary>
    /// Rfid reader which is the center of library usage.
    /// </summary>
    public abstract class Reader:IDisposable
    {
        /// <summary>
        /// ReaderException event argument
        /// </summary>
        public class ReadExceptionEventArgs : EventArgs
        {
            /// <summary>
            /// Get the exception from the read.
            /// </summary>
            public Exception ReaderException { get { return _Excep; } } Exception _Excep = null;
            /// <summary>
            /// Built only inside the library; AsynReading wraps the exception that ended background
            /// reading and hands it to ReadException handlers on a separate thread.
            /// </summary>
            internal ReadExceptionEventArgs(Exception Excep) { _Excep = Excep; }
        }

        /// <summary>
        /// Address given to the region-taking Create overloads; ReOpenReader and
        /// ReOpenReader_NoPower pass it back to InitMrdr, and Address exposes it. The serial-type
        /// Create overload never sets it, so Address stays null for readers built that way.
        /// </summary>
        string path_init;
        /// <summary>
        /// Region recorded by the region-taking Create overloads, so that a reopen rebuilds the
        /// link with the same region.
        /// </summary>
        Region rg_init;
        /// <summary>
        /// Logical type actually passed to InitMrdr, after any M56_A7_FOURANTS substitution.
        /// Besides the reopen path, the BackReadGPITrigger set filter reads it to decide whether
        /// two or four GPI pins are valid.
        /// </summary>
        ReaderType type_init;

        /// <summary>
        /// Starts with no board, no module and MT_TWOANTS. The Create overloads replace it with the
        /// probe result, and the antenna-count overload also replaces logictype with the type it
        /// chose. HwDetails returns a copy, because this is a struct.
        /// </summary>
        internal HardwareDetails hwdtls_;
        /// <summary>
        /// -1 means no antenna limit. The antenna-count Create overload stores the requested count
        /// here, after which ParamSet rejects TagopAntenna and ReadPlan values that name a higher
        /// antenna number or list more antennas than this.
        /// </summary>
        internal int SpecAntsCnt;
        /// <summary>
        /// Filled from Getbytestream__ right after InitMrdr; the Create overloads swallow any
        /// exception from that call, so it may stay null. ReadBytes and WriteBytes test for null,
        /// while SendandRev and getResp use it directly.
        /// </summary>
        internal ByteStream bs;

        #region ProtocolMessage printer
        public delegate void SerialCommOutput(string Outmsg);
        /// <summary>
        /// Static, so one output delegate is shared by every Reader instance in the process.
        /// </summary>
        public static SerialCommOutput ProtocolPrinter;
        #endregion
        /// <summary>
        /// Raised on the background read thread for each non-empty batch. Handlers run
        /// synchronously there, so a slow handler delays the next poll by its own running time.
        /// </summary>
        public event EventHandler<TagsReadEventArgs> TagsRead = null;

        /// <summary>
        /// Raised at most once per StartReading, when the read loop stops because of an exception.
        /// It is invoked from a newly created thread, and the read thread exits right after
        /// starting that thread.
        /// </summary>
        public event EventHandler<ReadExceptionEventArgs> ReadException = null;

        /// <summary>
        /// Raised on the read thread whenever the polled GPI levels match a configured pattern;
        /// TriggerId tells which pattern (1 or 2) matched.
        /// </summary>
        public event EventHandler<GpiTriggerEventArgs> GpiTrigger = null;

        /// <summary>
        /// Raised on the read thread when a GPI-gated inventory window opens or closes, with the
        /// reason set to either a GPI match or an elapsed timeout.
        /// </summary>
        public event EventHandler<GpiTriggerBoundaryEventArgs> GpiTriggerBoundary = null;

        public string flag = "";

        public byte[] readFlash = new byte[] { 0x43, 0x4F, 0x4E, 0x46, 0x49, 0x47, 0x52, 0x58 };
        public byte[] writeFlash = new byte[] { 0x43, 0x4F, 0x4E, 0x46, 0x49, 0x47, 0x57, 0x58 };

        /// <summary>
        /// States of the GPI gate in AsynReading: waiting for a start pattern, waiting for the
        /// Trigger2 stop pattern (Tri1Start_Tri2Stop), or waiting for ReadTimeout seconds to pass
        /// (the two timeout modes).
        /// </summary>
        private enum BackReadGpiTriState
        {
            BackReadGpi_WaitStart = 0,
            BackReadGpi_WaitStop = 1,
            BackReadGpi_WaitTimeout = 2,
        }

        /// <summary>
        /// AsynReading sets ByGpi when a pattern opened or closed the window and ByTimeout when
        /// ReadTimeout ended it; None is not produced in this class.
        /// </summary>
        public enum GpiTriggerBoundaryReasonType
        {
            GpiTriggerBoundaryReason_None = 0,
            GpiTriggerBoundaryReason_ByGpi = 1,
            GpiTriggerBoundaryReason_ByTimeout = 2,
        }

        /// <summary>
        /// Tells handlers of GpiTriggerBoundary whether an inventory window has just opened
        /// (StartInventory) or closed (StopInventory).
        /// </summary>
        public enum GpiTriggerBoundaryType
        {
            GPITriggerBoundary_None = 0,
            GPITriggerBoundary_StartInventory = 1,
            GPITriggerBoundary_StopInventory = 2,
        }

        /// <summary>
        /// Several names share the values 160 to 163 with A0 to A3, so converting one of those
        /// numbers back to text may yield any of the aliases. Compare bank values numerically, not
        /// by name.
        /// </summary>
        public enum FlashBank
        {
            A0 = 160,
            A1 = 161,
            A2 = 162,
            A3 = 163,
            AL = 0,
            GP_USER0 = A0,
            GP_USER1 = A1,
            GP_USER2 = A2,
            GP_USER3 = A3,
            EM_Usr_0 = A0,
            EM_Usr_1 = A1,
            EM_Usr_2 = A2,
            EM_Usr_3 = A3,
            publicNV = 164,
            OPERATIONALDATA_BANK_0 = A0,
            OPERATIONALDATA_BANK_1 = A1,
            OPERATIONALDATA_BANK_2 = A2,
            OPERATIONALDATA_BANK_3 = A3,
            RECOVERY_BANK = 165,
        }

        /// <summary>
        /// Holds only the FirmUpdateAck byte codes; it carries no data or behaviour of its own.
        /// </summary>
        public class Asy_DataMsg
        {
            /// <summary>
            /// Type byte of a module firmware file, by module family.
            /// </summary>
            public enum FirmUpdateAck : byte
            {
                UP_FW_SR = 0xF0,
                UP_FW_OEMR = 0xF1,
                UP_FW_OEM_IJOE_ZYW = 0xF2,
                UP_FW_ESP109_A2007 = 0xF3,
                UP_FW_EC20 = 0xF4,
            }
        }

        /// <summary>
        /// Detected hardware of a reader; as a value type it is copied on every assignment and on
        /// every read of HwDetails, so editing a copy never changes the reader.
        /// </summary>
        public struct HardwareDetails
        {
            public Module_Type module;
            public MaindBoard_Type board;
            public ReaderType logictype;
            /// <summary>
            /// The antenna-count Create overload sets this to 0 before probing, but the probe
            /// result then replaces the whole struct.
            /// </summary>
            public int selfcheckants;
        }

        /// <summary>
        /// The antenna-count Create overload branches on these values: ARM7 and WIFI boards get A7
        /// types, the two serial boards get serial types, and all four ARM9 variants map to
        /// SL_FOURANTS.
        /// </summary>
        public enum MaindBoard_Type
        {
            MAINBOARD_NONE = 0,
            MAINBOARD_ARM7 = 1,
            MAINBOARD_SERIAL = 2,
            MAINBOARD_WIFI = 3,
            MAINBOARD_ARM9 = 4,
            MAINBOARD_ARM9_WIFI = 5,
            MAINBOARD_INTEGRATED_SERIAL = 6,
            MAINBOARD_ARM9_V2 = 7,
            MAINBOARD_ARM9_WIFI_V2 = 8,
        }

        /// <summary>
        /// Module codes reported by the hardware probe; both Create overloads and the firmware
        /// helpers select reader classes and allowed antenna counts by these values.
        /// </summary>
        public enum Module_Type
        {
            MODOULE_NONE = 0,
            MODOULE_R902_MT100 = 1,
            MODOULE_R902_MT200 = 2,
            MODOULE_M5E = 3,
            MODOULE_M5E_C = 4,
            MODOULE_M6E = 5,
            MODOULE_PR9000 = 6,
            MODOULE_M5E_PRC = 7,
            MODOULE_M6E_PRC = 8,
            MODOULE_R2000 = 9,
            MODOULE_M6E_MICRO = 10,
            MODOULE_SLR1100 = 11,
            MODOULE_SLR1200 = 12,
            MODOULE_SLR1300 = 13,
            MODOULE_SLR3000 = 14,
            MODOULE_SLR5100 = 15,
            MODOULE_SLR5200 = 16,
            MODOULE_SLR3100 = 17,
            MODOULE_SLR3200 = 18,
            MODOULE_SLR5300 = 19,
            MODOULE_SLR5900 = 20,
            MODOULE_SLR5800 = 21,
            MODOULE_SLR6000 = 22,
            MODOULE_SLR6100 = 23,
            MODOULE_SIM7100 = 24,
            MODOULE_SIM7200 = 25,
            MODOULE_SIM7300 = 26,
            MODOULE_SIM7400 = 27,
            MODOULE_SIM7500 = 28,
            MODOULE_SIM7600 = 29,
            MODOULE_SIM3100 = 30,
            MODOULE_SIM3200 = 31,
            MODOULE_SIM3300 = 32,
            MODOULE_SIM3400 = 33,
            MODOULE_SIM3500 = 34,
            MODOULE_SIM3600 = 35,
            MODOULE_SIM5100 = 36,
            MODOULE_SIM5200 = 37,
            MODOULE_SIM5300 = 38,
            MODOULE_SIM5400 = 39,
            MODOULE_SIM5500 = 40,
            MODOULE_SIM5600 = 41,
            MODOULE_SFM2100 = 42,
        }

        public class GpiTriggerBoundaryEventArgs : EventArgs
        {
            GpiTriggerBoundaryReasonType _reason;
            GpiTriggerBoundaryType _btype;

            internal GpiTriggerBoundaryEventArgs(GpiTriggerBoundaryType btype, GpiTriggerBoundaryReasonType reason)
            {
                _reason = reason;
                _btype = btype;
            }

            public GpiTriggerBoundaryReasonType Reason { get { return _reason; } }
            public GpiTriggerBoundaryType BoundaryType { get { return _btype; } }
        }

        /// <summary>
        /// GpiTrigger event argument
        /// </summary>
        public class GpiTriggerEventArgs : EventArgs
        {
            /// <summary>
            /// The array returned by GPIGet__ is passed in as is, so handlers see the same array
            /// that the trigger check used.
            /// </summary>
            private GPIState[] _gstates = null;
            private int _triid;
            public GPIState[] GpiStates { get { return _gstates; } }
            public int TriggerId { get { return _triid; } }
            internal GpiTriggerEventArgs(GPIState[] gstates, int triid)
            {
                _gstates = gstates;
                _triid = triid;
            }
        }

        /// <summary>
        /// TagRead event argument
        /// </summary>
        public class TagsReadEventArgs : EventArgs
        {
            /// <summary>
            /// The batch returned by Read or AsyncGetTags is handed to handlers without copying.
            /// </summary>
            public TagReadData[] Tags { get { return _tags; } }
            TagReadData[] _tags = null;
            internal TagsReadEventArgs(TagReadData[] tags) { _tags = tags; }
        }

        protected TRDPool m_trdpool = null;

        public List<ModuleReadData> listMRD = new List<ModuleReadData>();

        /// <summary>
        /// Background thread, so it does not keep the process alive. StopReading clears the
        /// reference once the loop has exited.
        /// </summary>
        private Thread TagReadThread = null;

        protected Thread m_backreadth = null;

        protected bool m_IsAsyncReading = false;

        protected bool m_IsAsyncBackThRunning = false;

        /// <summary>
        /// Set by StartReading and cleared by StopReading or by the loop after an error. The loop
        /// tests it once per pass, so clearing it ends reading after the current read and sleep.
        /// </summary>
        private bool IsAsynRead = false;
        /// <summary>
        /// True while AsynReading is inside its loop; StopReading, when called from another thread,
        /// polls it every 20 ms until it turns false.
        /// </summary>
        private bool IsReadThreadRunning = false;
        /// <summary>
        /// Chosen from BackReadOption.IsFastRead: true drains the module's own read buffer with
        /// AsyncGetTags, false performs a timed Read on each pass.
        /// </summary>
        private bool IsFastRead = false;
        /// <summary>
        /// Milliseconds given to each Read call in normal mode; fast mode sets it to 0.
        /// </summary>
        private ushort AsynReadDur;
        /// <summary>
        /// Milliseconds slept after each completed pass; fast mode forces 50.
        /// </summary>
        private int AsynInterval;
        /// <summary>
        /// Option word given to AsyncStartReading__ each time fast reading is started, both at
        /// StartReading and whenever a GPI window opens.
        /// </summary>
        private int AsyncFastReadOption;
        /// <summary>
        /// Managed id of the read thread while the loop runs, else -1. StopReading compares it with
        /// the calling thread to avoid waiting on itself when called from an event handler.
        /// </summary>
        private int BackReadingThreadId = -1;

        /// <summary>
        /// Appends every read it is handed to readList, in arrival order.
        /// </summary>
        class ReadCollector
        {
            public List<TagReadData> readList = new List<TagReadData>();
            public void HandleRead(TagReadData read)
            {
                readList.Add(read);
            }
        }

        protected int m_AsyncReadError = 0;

        internal VswrQueryParam curVswrQueryp = null;

        private ExpThreadData expTrdData = null;
        /// <summary>
        /// Bundles the reader, the event arguments and a snapshot of the ReadException delegate, so
        /// the handler thread receives everything through the single object that
        /// ParameterizedThreadStart allows.
        /// </summary>
        class ExpThreadData
        {
            internal Reader rdr_;
            internal ReadExceptionEventArgs eargs_;
            internal EventHandler<ReadExceptionEventArgs> hander_;
        }

        /// <summary>
        /// Internal, so only library subclasses are created. SpecAntsCnt starts at -1, meaning no
        /// antenna limit until the antenna-count Create overload sets one.
        /// </summary>
        internal Reader()
        {
            hwdtls_.board = MaindBoard_Type.MAINBOARD_NONE;
            hwdtls_.module = Module_Type.MODOULE_NONE;
            hwdtls_.logictype = ReaderType.MT_TWOANTS;
            SpecAntsCnt = -1;
        }

        /// <summary>
        /// Hardware details of the reader.
        /// </summary>
        public HardwareDetails HwDetails { get { return hwdtls_; } }

        /// <summary>
        /// The address the reader was created with.
        /// </summary>
        public string Address { get { return path_init; } }

        /// <summary>
        /// The two-argument form is used by the serial-type Create overload; the region form is
        /// used by the other Create overloads and by both reopen routines.
        /// </summary>
        internal abstract void InitMrdr(string path, ReaderType type);
        internal abstract void InitMrdr(string path, Region region, ReaderType type);
        /// <summary>
        /// Close the connection to the reader.
        /// </summary>
        public abstract void Disconnect();
        /// <summary>
        /// Transport operations that each concrete reader implements. The public wrappers further
        /// below call them and pass any OpFaidedException to CheckExcepion.
        /// </summary>
        internal abstract TagReadData[] Read__(int milliseconds);
        internal abstract CustomResult CustomCmd__(CustomCmdType type, CustomPara para);
        /// <summary>
        /// Load a firmware file into the reader.
        /// </summary>
        public abstract void FirmwareLoad(string filename, FirmwareUpdate uiupdate);
        internal abstract bool GPIGet__(int pin);
        internal abstract void GPOSet__(int pin, bool state);
        internal abstract void KillTag__(TagFilter target, uint password);
        internal abstract void LockTag__(TagFilter target, TagLockAction action);
        internal abstract int ReadTagCount__(int milliseconds);
        internal abstract void ResetTagCount__();
        internal abstract byte[] ReadTagMemBytes__(TagFilter target, ISO180006b.MemBank bank, int byteAddress, int byteCount);
        internal abstract ushort[] ReadTagMemWords__(TagFilter target, Gen2.MemBank bank, int wordAddress, int wordCount);
        internal abstract R2000_calibration.Tagtemperture_DATA ReadTagTemperture__(TagFilter target, Gen2.MemBank bank, int wordAddress, int wordCount, int alltime, int timeselwait, int timereadwait, ushort metaflag);
        internal abstract R2000_calibration.TagLED_DATA ReadTagLED__(TagFilter target, int timeout, ushort metaflag);
        internal abstract void WriteTag__(TagFilter target, TagData epc);
        internal abstract void WriteTagMemBytes__(TagFilter target, ISO180006b.MemBank bank, int address, byte[] data);
        internal abstract void WriteTagMemWords__(TagFilter target, Gen2.MemBank bank, int address, ushort[] data);
        /// <summary>
        /// Called by ReOpenReader before disconnecting, when an error reports that the module needs
        /// a reset.
        /// </summary>
        internal abstract void ResetModule();

        /// <summary>
        /// Start reading tags in the background.
        /// </summary>
        public void StartReading()
        {
            // A second StartReading while the loop is active is refused with err_reader_busy;
            // StopReading must run first.
            if (IsAsynRead)
                throw new HardwareAlertException(Reader_ErrCode.err_reader_busy);
            // Goes through ParamGet, so an unregistered key throws instead of giving null; null
            // here means the stored plan is null, reported as NO_ANTENNAS.
            ReadPlan plan = (ReadPlan)ParamGet("ReadPlan");
            if (plan == null)
                throw new OpFaidedException(Reader_ErrCode.NO_ANTENNAS);
            // A plan with an empty antenna list is refused. For a MultiReadPlan every sub-plan is
            // checked, and one empty sub-plan refuses the whole start.
            if (plan is SimpleReadPlan)
            {
                SimpleReadPlan sp = (SimpleReadPlan)plan;
                if (sp.Antennas.Length == 0)
                    throw new OpFaidedException(Reader_ErrCode.NO_ANTENNAS);
            }
            else if (plan is MultiReadPlan)
            {
                MultiReadPlan mlp = (MultiReadPlan)plan;
                foreach (SimpleReadPlan sp in mlp.Plans)
                {
                    if (sp.Antennas.Length == 0)
                        throw new OpFaidedException(Reader_ErrCode.NO_ANTENNAS);
                }
            }
            // BackReadOption has no default in the base table, so it must be set with ParamSet
            // before the first StartReading.
            BackReadOption option = (BackReadOption)ParamGet("BackReadOption");
            if (option == null)
                throw new OpFaidedException(Reader_ErrCode.Missing_Parameter);
            AsynReadDur = option.ReadDuration;
            AsynInterval = (int)option.ReadInterval;
            IsFastRead = option.IsFastRead;
            // Fast mode hands reading to the module and the loop only collects results, so
            // duration and interval are overridden.
            if (IsFastRead)
            {
                // Packs the metadata flags into bits 8 and up, the duty ratio into the low bits,
                // and sets 0x80. For example, flags 0x3 and ratio 10 give 0x300 | 0x0A | 0x80 =
                // 0x38A.
                AsyncFastReadOption = option.FRTMetadata.ToFlags() << 8 | option.FastReadDutyRation | 0x80;
                // Without a GPI trigger, fast reading starts immediately through the wrapped call,
                // so a start failure throws here before any thread exists. With a trigger, the
                // loop starts it when a start pattern matches.
                GPITrigger gpiTrigger = (GPITrigger)ParamGet("BackReadGPITrigger");
                if (gpiTrigger == null)
                    AsyncStartReading(AsyncFastReadOption);
                // The loop then drains tags every 50 ms; a duration of 0 is not used, because fast
                // mode calls AsyncGetTags instead of Read.
                AsynReadDur = 0;
                AsynInterval = 50;
            }
            // Set before the thread starts, so the loop's first test of IsAsynRead passes.
            IsAsynRead = true;
            IsReadThreadRunning = false;
            // Creates a new thread each time; the previous one has exited once StopReading has
            // returned or the loop has ended on an error.
            TagReadThread = new Thread(new ThreadStart(AsynReading));
            TagReadThread.IsBackground = true;
            TagReadThread.Start();
        }

        /// <summary>
        /// Runs on its own thread and calls the captured handler with the reader as sender.
        /// </summary>
        private void ExpThreadFunc(object arg)
        {
            ExpThreadData expdata = (ExpThreadData)arg;

            expdata.hander_(expdata.rdr_, expdata.eargs_);
        }
        /// <summary>
        /// True when every pin named in the pattern has the same level in the polled array; the
        /// polled array is indexed by GpiId - 1, so entry 0 must be pin 1. For example, {GpiId 2,
        /// high} is compared with entry 1. An empty pattern matches.
        /// </summary>
        private bool GpiTriContains(GPIState[] liGpiStates, GPIState[] biGpiStates)
        {
            foreach (GPIState gpiState in liGpiStates)
            {
                if (biGpiStates[gpiState.GpiId - 1].State != gpiState.State)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Body of the background thread: on each pass it optionally applies the GPI gate, reads
        /// tags, raises TagsRead for non-empty batches, then sleeps for the interval. Any exception
        /// while IsAsynRead is set ends the loop and is reported through ReadException.
        /// </summary>
        private void AsynReading()
        {
            IsReadThreadRunning = true;

            // The trigger is read once when the thread starts, so changing BackReadGPITrigger
            // during reading takes effect only at the next StartReading.
            bool openTrigger = false;
            bool tri2Stop = false;
            // Records which pattern (1 or 2) opened the current window, so the timeout state can
            // watch for the other one.
            int trid = 0;
            DateTime triStartTime = DateTime.Now;
            // Every session begins waiting for a start pattern, even if the previous session ended
            // inside an open window.
            var backReadGpiTriState = BackReadGpiTriState.BackReadGpi_WaitStart;

            GPITrigger gpiTrigger = (GPITrigger)ParamGet("BackReadGPITrigger");
            if (gpiTrigger != null)
            {
                openTrigger = true;
                if (gpiTrigger.TriggerType == GPITriggerType.GPITrigger_Tri1Start_Tri2Stop)
                    tri2Stop = true;
            }

            // Published so that StopReading, when called from a handler on this thread, can
            // recognise it.
            BackReadingThreadId = Thread.CurrentThread.ManagedThreadId;

            while (IsAsynRead)
            {
                TagReadData[] reads = null;
                try
                {
                    // GPIGet__ and AsyncStartReading__ are called here without wrappers, so their
                    // errors skip CheckExcepion, land in the catch below and end the session.
                    if(openTrigger)
                    {
                        bool triStart = true;
                        bool triStop = true;
                        // Polls all pins and tests Trigger1 first; only in
                        // Tri1OrTri2Start_TimeoutStop mode is Trigger2 also accepted as a start.
                        // When neither matches, the continue below skips both the read and the
                        // sleep, so the pins are polled back to back.
                        if(backReadGpiTriState == BackReadGpiTriState.BackReadGpi_WaitStart)
                        {
                            GPIState[] gpiStates = GPIGet__();
                            triStart = GpiTriContains(gpiTrigger.Trigger1State, gpiStates);
                            if (triStart)
                            {
                                trid = 1;
                                if (GpiTrigger != null)
                                    GpiTrigger(this, new GpiTriggerEventArgs(gpiStates, 1));
                            }
                            else if (gpiTrigger.TriggerType == GPITriggerType.GPITrigger_Tri1OrTri2Start_TimeoutStop)
                            {
                                triStart = GpiTriContains(gpiTrigger.Trigger2State, gpiStates);
                                if (triStart)
                                {
                                    trid = 2;
                                    if (GpiTrigger != null)
                                        GpiTrigger(this, new GpiTriggerEventArgs(gpiStates, 2));
                                }
                            }

                            // Raises the start boundary, then moves to WaitStop in
                            // Tri1Start_Tri2Stop mode or to WaitTimeout with the timer reset to
                            // now; the same pass then goes on to read tags.
                            if (triStart)
                            {
                                if (GpiTriggerBoundary != null)
                                    GpiTriggerBoundary(this, new GpiTriggerBoundaryEventArgs(GpiTriggerBoundaryType.GPITriggerBoundary_StartInventory,
                                        GpiTriggerBoundaryReasonType.GpiTriggerBoundaryReason_ByGpi));

                                if(tri2Stop)
                                    backReadGpiTriState = BackReadGpiTriState.BackReadGpi_WaitStop;
                                else
                                {
                                    triStartTime = DateTime.Now;
                                    backReadGpiTriState = BackReadGpiTriState.BackReadGpi_WaitTimeout;
                                }

                                // Fast reading is started on the module only when the window
                                // opens, and stopped again when the window closes.
                                if (IsFastRead)
                                    AsyncStartReading__(AsyncFastReadOption);
                            }
                            else
                                continue;
                        }
                        else if(backReadGpiTriState == BackReadGpiTriState.BackReadGpi_WaitStop)
                        {
                            // While Trigger2 is absent, the pass falls through and reads normally.
                            // Once it matches, GpiTrigger is raised with id 2, fast reading is
                            // stopped, the stop boundary is raised and the pass skips reading.
                            GPIState[] gpiStates = GPIGet__();
                            triStop = GpiTriContains(gpiTrigger.Trigger2State, gpiStates);
                            if(triStop)
                            {
                                if (GpiTrigger != null)
                                    GpiTrigger(this, new GpiTriggerEventArgs(gpiStates, 2));

                                backReadGpiTriState = BackReadGpiTriState.BackReadGpi_WaitStart;

                                if (IsFastRead)
                                    AsyncStopReading__();

                                if(GpiTriggerBoundary != null)
                                    GpiTriggerBoundary(this, new GpiTriggerBoundaryEventArgs(GpiTriggerBoundaryType.GPITriggerBoundary_StopInventory,
                                        GpiTriggerBoundaryReasonType.GpiTriggerBoundaryReason_ByGpi));
                                continue;
                            }
                        }
                        else if(backReadGpiTriState == BackReadGpiTriState.BackReadGpi_WaitTimeout)
                        {
                            // In this mode a match of the other pattern (3 - trid turns 1 into 2
                            // and 2 into 1) only raises GpiTrigger and leaves the window open;
                            // only the timeout closes it.
                            if(gpiTrigger.TriggerType == GPITriggerType.GPITrigger_Tri1OrTri2Start_TimeoutStop)
                            {
                                GPIState[] waitSameGpiStates = null;
                                if (trid == 1)
                                    waitSameGpiStates = gpiTrigger.Trigger2State;
                                else if (trid == 2)
                                    waitSameGpiStates = gpiTrigger.Trigger1State;

                                GPIState[] curgpiStates = GPIGet__();
                                if (GpiTriContains(waitSameGpiStates, curgpiStates))
                                {
                                    if (GpiTrigger != null)
                                        GpiTrigger(this, new GpiTriggerEventArgs(curgpiStates, 3 - trid));
                                }
                            }
                            

                            // Seconds since the window opened. With ReadTimeout 5, the first pass
                            // after more than 5 s closes the window; the set filter guarantees
                            // ReadTimeout is at least 1.
                            TimeSpan tspan = DateTime.Now - triStartTime;
                            if (tspan.TotalSeconds > gpiTrigger.ReadTimeout)
                            {
                                backReadGpiTriState = BackReadGpiTriState.BackReadGpi_WaitStart;
                                if (IsFastRead)
                                    AsyncStopReading__();
                                if (GpiTriggerBoundary != null)
                                    GpiTriggerBoundary(this, new GpiTriggerBoundaryEventArgs(GpiTriggerBoundaryType.GPITriggerBoundary_StopInventory,
                                        GpiTriggerBoundaryReasonType.GpiTriggerBoundaryReason_ByTimeout));
                                continue;
                            }
                        }
                    }

                    // Both calls go through the wrapped methods, so errors may trigger a module
                    // reopen or escalate in CheckExcepion before reaching the catch below.
                    if (IsFastRead)
                        reads = this.AsyncGetTags();
                    else
                        reads = this.Read(AsynReadDur);

                    // Empty or null batches raise no event and go straight to the sleep.
                    if (reads != null && reads.Length > 0)
                    {
                        if (TagsRead != null)
                            TagsRead(this, new TagsReadEventArgs(reads));
                        // A TagsRead handler may have called StopReading, which clears the flag
                        // and, on this thread, stops fast reading itself; breaking here avoids one
                        // more sleep.
                        if (!IsAsynRead)
                        {
                            break;
                        }
                    }

                    // Passes that skipped reading through continue never reach this sleep.
                    Thread.Sleep(this.AsynInterval);
                }
                catch (Exception e)
                {
                    // If StopReading already cleared the flag, the exception is treated as part of
                    // shutdown (for example a read interrupted by disconnection) and is not
                    // reported.
                    if (!IsAsynRead)
                    {
                        break;
                    }
                    else
                    {
                        // After a 500 ms pause, tries to stop module-side fast reading; a failure
                        // there is ignored so that the original exception is the one reported.
                        if (IsFastRead)
                        {
                            Thread.Sleep(500);
                            try
                            {
                                AsyncStopReading__();
                            }
                            catch
                            {
                            }
                        }
                        // Cleared before reporting, so StartReading may be called again and
                        // StopReading becomes a no-op.
                        IsAsynRead = false;
                        if (this.ReadException != null)
                        {
                            ExpThreadData data = new ExpThreadData();
                            data.eargs_ = new ReadExceptionEventArgs(e);
                            data.rdr_ = this;
                            data.hander_ = this.ReadException;
                            Thread myth = new Thread(new ParameterizedThreadStart(ExpThreadFunc));
                            myth.Start(data);
                        }
                        break;
                    }
                }
            }
            // Reset last; clearing IsReadThreadRunning is what releases a StopReading caller
            // waiting on another thread.
            BackReadingThreadId = -1;
            IsReadThreadRunning = false;
        }

        /// <summary>
        /// To stop the read tag.
        /// </summary>
        public void StopReading()
        {
            // Returns without effect when reading was never started or has already ended,
            // including after an error.
            if (IsAsynRead == false)
                return;
            IsAsynRead = false;
            // Called from the read thread itself, typically inside an event handler: it cannot
            // wait for its own loop, so it stops fast reading directly and lets the loop exit at
            // its next flag check.
            if (Thread.CurrentThread.ManagedThreadId == BackReadingThreadId)
            {
                if (IsFastRead)
                    AsyncStopReading__();
            }
            else
            {
                // Waits with no time limit, so a Read__ that blocks delays the return by the same
                // amount. Fast reading is stopped only after the loop has exited, so it cannot be
                // restarted behind this call.
                while (true)
                {
                    if (!IsReadThreadRunning)
                        break;
                    else
                        Thread.Sleep(20);
                }
                TagReadThread = null;
                if (IsFastRead)
                    AsyncStopReading__();
            }
        }
        /// <summary>
        /// Release resources associated with this object.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Only disconnects; a background read loop still running is ended by StopReading, not
            // here.
            this.Disconnect();
        }

        #region Parameter Handling
        internal delegate object SettingFilter(object value);
        /// <summary>
        /// One registered parameter: Type restricts what ParamSet__ accepts, Writeable blocks
        /// writes when false, GetFilter computes the value returned on reads, and SetFilter
        /// validates or transforms incoming values before they are stored.
        /// </summary>
        internal class Setting
        {
            internal Type Type;
            internal object Value;
            internal bool Writeable;
            internal SettingFilter GetFilter;
            internal SettingFilter SetFilter;
            /// <summary>
            /// Shortest form: writable, with no filters.
            /// </summary>
            internal Setting(Type type, object value)
                : this(type, value, true, null, null)
            { }
            internal Setting(Type type, object value, bool writeable)
                : this(type, value, writeable, null, null)
            { }
            internal Setting(Type type, object value, bool writeable, SettingFilter getfilter)
                : this(type, value, writeable, getfilter, null)
            { }
            internal Setting(Type type, object value, bool writeable, SettingFilter getfilter, SettingFilter setfilter)
            {
                this.Type = type;
                this.Value = value;
                this.Writeable = writeable;
                this.GetFilter = getfilter;
                this.SetFilter = setfilter;
            }
        }

        /// <summary>
        /// Built on first access to Params. ParamClear resets it to null, after which the next
        /// access rebuilds only the three base keys, so subclass keys have to be added again.
        /// </summary>
        private Dictionary<string, Setting> _params = null;
        /// <summary>
        /// Last value given to ParamSet__ per key, recorded before SetFilter and only after the
        /// filter accepted it; both reopen routines replay these entries through ParamSet.
        /// </summary>
        Dictionary<string, object> SettingDic = new Dictionary<string, object>();

        /// <summary>
        /// Each judge takes (count, seconds) and escalates once count - 1 errors are on record and
        /// the newest arrives within that many seconds of the first. For HRLErrJudge (3, 60): the
        /// third high-return-loss error within 60 s of the first raises an alert.
        /// </summary>
        ErrCntJudge HRLErrJudge = new ErrCntJudge(3,60);
        /// <summary>
        /// (2, 3600): the first reset-requiring error reopens the module; a second within an hour
        /// of it raises err_Too_Many_Restart instead.
        /// </summary>
        ErrCntJudge RSTErrJudge = new ErrCntJudge(2, 3600);
        /// <summary>
        /// (10, 3600): the tenth AFE-not-on error within an hour of the first raises
        /// TM_mod_BackTo_Bootloader_TooMany instead of another reopen.
        /// </summary>
        ErrCntJudge Switch2BTErrJudge = new ErrCntJudge(10, 3600);
        /// <summary>
        /// (10, 60): the tenth accidental I/O error within 60 s of the first raises
        /// hardware_io_alert_err.
        /// </summary>
        ErrCntJudge IOErrJudge = new ErrCntJudge(10, 60);
        /// <summary>
        /// Never returns normally: each branch either throws HardwareAlertException or falls
        /// through to rethrow the original OpFaidedException, so callers still fail after a
        /// successful recovery. The wrappers' trailing return values are therefore never reached by
        /// this path.
        /// </summary>
        private void CheckExcepion(OpFaidedException exp)
        {
            Debug.WriteLine("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa Reader_ErrCode:" + exp.ErrCode.ToString());
            // The count check comes before recovery. If ReOpenReader itself fails,
            // reset_module_err is thrown and the failure is not counted.
            if (exp.errcode == Reader_ErrCode.need_reset_module_err)
            {
                Debug.WriteLine("exp.errcode == Reader_ErrCode.need_reset_module_err");
                if (RSTErrJudge.IsTrigger(DateTime.Now))
                    throw new HardwareAlertException(Reader_ErrCode.err_Too_Many_Restart);
                try
                {
                    Debug.WriteLine("ready to call reopenreader");
                    ReOpenReader();
                }
                catch 
                {
                    throw new HardwareAlertException(Reader_ErrCode.reset_module_err);
                }
                RSTErrJudge.AddErr();
            }
            else if (exp.errcode == Reader_ErrCode.FAULT_HIGH_RETURN_LOSS || exp.errcode == Reader_ErrCode.Failure_to_read_the_tag_memory)
            {
                if (HRLErrJudge.IsTrigger(DateTime.Now))
                    throw new HardwareAlertException(Reader_ErrCode.FAULT_HIGH_RETURN_LOSS);
                HRLErrJudge.AddErr();
                exp.errcode = Reader_ErrCode.FAULT_HIGH_RETURN_LOSS;
            }
            else if (exp.errcode == Reader_ErrCode.FAULT_ANTENNA_NOT_CONNECTED || exp.errcode == Reader_ErrCode.Read_TypeC_Tag_ID_Multiple_in_Operation)
            {
                throw new HardwareAlertException(Reader_ErrCode.FAULT_ANTENNA_NOT_CONNECTED);
            }
            else if (exp.errcode == Reader_ErrCode.FAULT_TEMPERATURE_EXCEED_LIMITS || exp.errcode == Reader_ErrCode.R902_HEAT)
            {
                throw new HardwareAlertException(Reader_ErrCode.FAULT_TEMPERATURE_EXCEED_LIMITS);
            }
            else if (exp.errcode == Reader_ErrCode.err_IO_By_Accident)
            {
                if (IOErrJudge.IsTrigger(DateTime.Now))
                    throw new HardwareAlertException(Reader_ErrCode.hardware_io_alert_err);
                IOErrJudge.AddErr();
            }
            else if (exp.errcode == Reader_ErrCode.FAULT_AFE_NOT_ON)
            {
                Debug.WriteLine("exp.errcode == Reader_ErrCode.FAULT_AFE_NOT_ON");
                if (Switch2BTErrJudge.IsTrigger(DateTime.Now))
                    throw new HardwareAlertException(Reader_ErrCode.TM_mod_BackTo_Bootloader_TooMany);
                try
                {
                    ReOpenReader_NoPower();
                }
                catch
                {
                    throw new HardwareAlertException(Reader_ErrCode.FAULT_AFE_NOT_ON);
                }
                Switch2BTErrJudge.AddErr();
            }
            throw exp;
        }
        /// <summary>
        /// Rebuilds the link without ResetModule: disconnect, wait 100 ms, InitMrdr with the saved
        /// address, region and type, then replay every recorded setting.
        /// </summary>
        private void ReOpenReader_NoPower()//只有AFE不上电时调用，用于模拟重启掉电上电读写器的效果
        {
            Disconnect();
            Thread.Sleep(100);
            InitMrdr(path_init, rg_init, type_init);
            // Snapshot of the recorded settings, because each replayed ParamSet writes SettingDic
            // again while the replay loop runs.
            Dictionary<string, object> objdic = new Dictionary<string, object>();
            foreach (string cmddatakey in SettingDic.Keys)
            {
                objdic.Add(cmddatakey, SettingDic[cmddatakey]);
            }
            // Replayed through the public ParamSet, so antenna-limit checks and CheckExcepion
            // handling apply to each value; order follows the dictionary's enumeration.
            foreach (String skey in objdic.Keys)
            {
                ParamSet(skey, objdic[skey]);
            }
        }
        /// <summary>
        /// Full recovery: the module is reset before disconnecting, and the 4 s wait gives it time
        /// to come back before InitMrdr reconnects and the recorded settings are replayed.
        /// </summary>
        private void ReOpenReader()
        {
            // Its return value is discarded; an exception here aborts the reopen, which
            // CheckExcepion reports as reset_module_err.
            GPIGet__(1);
            Debug.WriteLine("GPIGet__(1)------------------------------------------");
            ResetModule(); 
            Debug.WriteLine("ResetModule();------------------------------------------");
            Disconnect();
            Thread.Sleep(4000);
            InitMrdr(path_init, rg_init, type_init);
            Debug.WriteLine("InitMrdr(path_init, rg_init, type_init);------------------------------------------");
            Dictionary<string, object> objdic = new Dictionary<string, object>();
            foreach (string cmddatakey in SettingDic.Keys)
            {
                objdic.Add(cmddatakey, SettingDic[cmddatakey]);
            }
            foreach(String skey in objdic.Keys)
            {
                Debug.WriteLine("set key " + skey.ToString());
                ParamSet(skey, objdic[skey]);
            }
        }
        /// <summary>
        /// Lazily builds the base parameter table; subclasses add their own keys through ParamAdd.
        /// </summary>
        private Dictionary<string, Setting> Params
        {
            get
            {
                if (_params == null)
                {
                    _params = new Dictionary<string, Setting>();
                    // Read-only: the stored value stays null and the get filter returns a fresh
                    // array of all registered keys on every read.
                    ParamAdd("ParamList", new Setting(typeof(string[]), null, false,
                        delegate(object val)
                        {
                            string[] keys = new string[this.Params.Count];
                            this.Params.Keys.CopyTo(keys, 0);
                            return keys;
                        },
                        null));

                    // Writable, with no filter or default; StartReading requires it to be set and
                    // copies its fields at start.
                    ParamAdd("BackReadOption", new Setting(typeof(BackReadOption), null, true));

                    // The set filter checks a trigger before it is stored; assigning null is
                    // allowed and turns GPI gating off for the next StartReading.
                    ParamAdd("BackReadGPITrigger", new Setting(typeof(GPITrigger), null, true, null,
                        delegate(object val)
                        {
                            int GpiMaxCnt = -1;
                            GPITrigger gpiTrigger = (GPITrigger)val;
                            if (gpiTrigger == null)
                                return val;

                            // Every trigger type needs Trigger1, which is the start pattern in all
                            // modes.
                            if (gpiTrigger.Trigger1State == null)
                                throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);

                            // Tri1Start_Tri2Stop needs Trigger2 as its stop pattern; the two
                            // timeout modes need ReadTimeout of at least 1, which AsynReading
                            // compares in seconds. Any other trigger type is refused.
                            if (gpiTrigger.TriggerType == GPITriggerType.GPITrigger_Tri1Start_Tri2Stop)
                            {
                                if (gpiTrigger.Trigger2State == null)
                                    throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                            }
                            else if (gpiTrigger.TriggerType == GPITriggerType.GPITrigger_Tri1Start_TimeoutStop
                                || gpiTrigger.TriggerType == GPITriggerType.GPITrigger_Tri1OrTri2Start_TimeoutStop)
                            {
                                if (gpiTrigger.ReadTimeout < 1)
                                    throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                            }
                            else
                                throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);

                            // Four GPI pins for the listed reader types, two for all others, based
                            // on the type saved at creation.
                            if (type_init == ReaderType.SL_FOURANTS || type_init == ReaderType.M6_A7_FOURANTS || type_init == ReaderType.MT_A7_FOURANTS
                                || type_init == ReaderType.MT_FOURANTS || type_init == ReaderType.MT_A7_TWOANTS)
                                GpiMaxCnt = 4;
                            else
                                GpiMaxCnt = 2;

                            // Each pattern may list at most GpiMaxCnt pins, each id between 1 and
                            // GpiMaxCnt; on a two-pin type, for example, GpiId 3 is refused. This
                            // keeps the GpiId - 1 index in GpiTriContains inside the polled array.
                            if (gpiTrigger.Trigger1State.Length > GpiMaxCnt)
                                throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                            foreach (GPIState gpiState in gpiTrigger.Trigger1State)
                            {
                                if (gpiState.GpiId < 1 || gpiState.GpiId > GpiMaxCnt)
                                    throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                            }
                            if (gpiTrigger.Trigger2State != null)
                            {
                                if (gpiTrigger.Trigger2State.Length > GpiMaxCnt)
                                    throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                                foreach (GPIState gpiState in gpiTrigger.Trigger2State)
                                {
                                    if (gpiState.GpiId < 1 || gpiState.GpiId > GpiMaxCnt)
                                        throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
                                }
                            }

                            // The trigger is stored unchanged once all checks pass.
                            return val;
                        }
                        ));
                }
                return _params;
            }
        }

        /// <summary>
        /// Unknown keys raise INVALID_READER_PARAMKEY, which the public ParamGet and ParamSet pass
        /// through CheckExcepion and rethrow.
        /// </summary>
        protected void ValidateParameterKey(string key)
        {
            if (!this.Params.ContainsKey(key))
            {
                throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMKEY);
            }
        }

        /// <summary>
        /// Goes through Params, so the base keys exist first. Dictionary.Add throws
        /// ArgumentException for a duplicate key, and that exception does not pass through
        /// CheckExcepion.
        /// </summary>
        internal void ParamAdd(string key, Setting handler)
        {
            this.Params.Add(key, handler);
        }

        /// <summary>
        /// Subclasses call this to drop the whole table, including stored values; SettingDic is not
        /// cleared, so a later reopen still replays the old values.
        /// </summary>
        protected void ParamClear()
        {
            _params = null;
        }

        /// <summary>
        /// Values with a GetFilter are returned exactly as the filter produces them; otherwise
        /// ICloneable values, including arrays, are cloned so that callers cannot change the stored
        /// setting. Array clones are shallow.
        /// </summary>
        internal virtual object ParamGet__(string key)
        {
            ValidateParameterKey(key);

            Setting config = this.Params[key];
            object value = config.Value;
            if (config.GetFilter != null)
            {
                value = config.GetFilter(value);
            }
            else
            {
                if (value is ICloneable)
                {
                    value = ((ICloneable)value).Clone();
                }
            }
            return value;
        }

        /// <summary>
        /// reads the value of the specified parameter from the reader instance.
        /// </summary>
        /// <param name="key">type of parameter the value is read from.</param>
        /// <returns>value of the parameter read.</returns>
        public object ParamGet(string key)
        {
            // Unknown keys and subclass failures reach the caller as exceptions, after
            // CheckExcepion's counting and possible recovery.
            try
            {
                return ParamGet__(key);
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return null;
        }

        /// <summary>
        /// Checks run in order: key exists, key is writable, value type fits, then SetFilter; a
        /// failure at any step leaves both the stored value and SettingDic unchanged.
        /// </summary>
        internal virtual void ParamSet__(string key, object value)
        {
            ValidateParameterKey(key);

            Setting config = this.Params[key];
            if (!config.Writeable)
            {
                throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
            }

            // Null passes for every key. Otherwise the runtime type must be the registered type or
            // derive from it, so passing an int for a key registered as int[] raises
            // INVALID_READER_PARAMETER.
            if (value != null && !config.Type.IsAssignableFrom(value.GetType()))
            {
                throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
            }

            object newval = value;
            if (config.SetFilter != null)
            {
                newval = config.SetFilter(newval);
            }
            config.Value = newval;
            // Records the caller's original value rather than the filtered one, so a replay runs
            // it through the same filter again.
            if (!SettingDic.ContainsKey(key))
                SettingDic.Add(key, value);
            else
                SettingDic[key] = value;
        }
        /// <summary>
        /// With SpecAntsCnt 4, Antennas {1, 5} is refused because 5 exceeds 4, and a list of five
        /// entries is refused by length alone.
        /// </summary>
        private void CheckSimpleReadPlan(SimpleReadPlan sp)
        {
            if (sp.Antennas.Length > SpecAntsCnt)
                throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
            for (int i = 0; i < sp.Antennas.Length; i++)
            {
                if (sp.Antennas[i] > SpecAntsCnt)
                    throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
            }
        }

        /// <summary>
        /// writes the specified parameter and its value to the reader instance.
        /// </summary>
        /// <param name="key">type of parameter to set.</param>
        /// <param name="value">value of the parameter to set.</param>
        public void ParamSet(string key, object value)
        {
            // Checks apply only after the antenna-count Create overload has set a limit.
            if (SpecAntsCnt != -1)
            {
                if (key == "TagopAntenna")
                {
                    // TagopAntenna must then be a boxed int; any other value type fails the
                    // unboxing cast before ParamSet__ runs.
                    int ant = (int)value;
                    if (ant > SpecAntsCnt)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (key == "ReadPlan")
                {
                    // Under a limit, ReadPlan must be a SimpleReadPlan or a MultiReadPlan built
                    // only of SimpleReadPlans; anything else is refused with Invalid_func_param.
                    var sp1 = value as SimpleReadPlan;
                    if (sp1 != null)
                        CheckSimpleReadPlan(sp1);
                    else
                    {
                        var mlp = value as MultiReadPlan;
                        if (mlp != null)
                        {
                            for (int i = 0; i < mlp.Plans.Length; i++)
                            {
                                var sp2 = mlp.Plans[i] as SimpleReadPlan;
                                if (sp2 != null)
                                    CheckSimpleReadPlan(sp2);
                                else
                                    throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                            }
                        }
                        else
                            throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    }
                }
            }

            try
            {
                // These checks throw without passing through CheckExcepion, so they are never
                // counted as hardware errors.
                ParamSet__(key, value);
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
        }
        #endregion


        /// <summary>
        /// Read gpi value on the reader.
        /// </summary>
        /// <param name="pin">reader Gpio's number.</param>
        /// <returns>
        /// GPI state.
        ///<list type="bullet">
        ///<item>true: high level.</item>
        ///<item>false: low level.</item>
        ///</list>
        /// </returns>
        public bool GPIGet(int pin)
        {
            try
            {
                // On success the pin level is returned; on an OpFaidedException CheckExcepion
                // always throws, so false is never returned from the catch.
                return GPIGet__(pin);
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return false;
        }

        /// <summary>
        /// Default for readers without bulk GPI reads. GPI-gated background reading depends on an
        /// override, otherwise the first poll throws and ends the session through ReadException.
        /// </summary>
        internal virtual GPIState[] GPIGet__()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Read gpi value on the reader.
        /// </summary>
        /// <returns>GPI state array.</returns>
        public GPIState[] GPIGet()
        {
            try
            {
                // The returned array is indexed by pin id minus one in GpiTriContains.
                return GPIGet__();
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return null;
        }

        #region Warper function
        /// <summary>
        /// Read tags for the given milliseconds.
        /// </summary>
        /// <param name="milliseconds">the read time</param>
        /// <returns>tags read</returns>
        public TagReadData[] Read(int milliseconds)
        {
            // Blocks for the given milliseconds in the subclass. CheckExcepion may reopen the
            // reader here before the error is rethrown.
            try { return Read__(milliseconds); }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return null;
        }

        /// <summary>
        /// Like the other virtual methods below that throw err_Not_Support_Op, this is the default
        /// for readers that lack the feature; through the wrapper the error is rethrown unchanged.
        /// </summary>
        internal virtual byte[] PsamTransceiver__(int slotid, byte[] cos)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Send a command to the PSAM card in the given slot.
        /// </summary>
        public byte[] PsamTransceiver(int slotid, byte[] cos)
        {
            try { return PsamTransceiver__(slotid, cos); }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return null;
        }

        /// <summary>
        /// Default erase: unsupported unless a subclass overrides it.
        /// </summary>
        internal virtual void BlockErase_(TagFilter target, int bank, int wordaddr, int wordcnt)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Erase a block of tag memory.
        /// </summary>
        public void BlockErase(TagFilter target, int bank, int wordaddr, int wordcnt)
        {
            try
            {
                BlockErase_(target, bank, wordaddr, wordcnt);
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
        }

        internal virtual byte[] Gen2OpBlockPermaLock_(TagFilter target, int startblk, int blkrange, byte[] mask)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Gen2 block permalock operation.
        /// </summary>
        public byte[] Gen2OpBlockPermaLock(TagFilter target, int startblk, int blkrange, byte[] mask)
        {
            // Stays null only if the override itself returns null; errors never reach the return.
            byte[] result = null;
            try
            {
                result = Gen2OpBlockPermaLock_(target, startblk, blkrange, mask);
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return result;
        }

        /// <summary>
        /// The targeted custom command is optional for subclasses, while the untargeted overload is
        /// abstract and must be implemented.
        /// </summary>
        internal virtual CustomResult CustomCmd__(TagFilter target, CustomCmdType type, CustomPara para)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Run a custom command on the fitting tag.
        /// </summary>
        public CustomResult CustomCmd(TagFilter target, CustomCmdType type, CustomPara para)
        {
            try { return CustomCmd__(target, type, para); }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return null;
        }

        /// <summary>
        /// Run a custom command.
        /// </summary>
        public CustomResult CustomCmd(CustomCmdType type, CustomPara para)
        {
            try { return CustomCmd__(type, para); }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return null;
        }

        internal virtual void EraseDataOnReader_()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Erase the data stored on the reader.
        /// </summary>
        public void EraseDataOnReader()
        {
            try
            {
                EraseDataOnReader_();
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
        }

        /// <summary>
        /// The length is a byte, so a single call reads at most 255 bytes.
        /// </summary>
        internal virtual byte[] ReadDataOnReader_(int address, byte readlen)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Read data stored on the reader.
        /// </summary>
        public byte[] ReadDataOnReader(int address, byte readlen)
        {
            // The address and length are passed to the subclass as given, with no range check
            // here.
            byte[] result = null;
            try
            {
                result = ReadDataOnReader_(address, readlen);
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return result;
        }

        internal virtual void SaveDataToReader_(int address, byte[] data)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Save data on the reader.
        /// </summary>
        public void SaveDataToReader(int address, byte[] data)
        {
            try
            {
                SaveDataToReader_(address, data);
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
        }

        /// <summary>
        /// Receives the option word that StartReading builds from BackReadOption.
        /// </summary>
        internal virtual void AsyncStartReading__(int option)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Start fast reading on the module.
        /// </summary>
        public void AsyncStartReading(int option)
        {
            try
            {
                // StartReading calls this wrapped form when no GPI trigger is set, while the read
                // loop calls the unwrapped form for GPI-opened windows.
                AsyncStartReading__(option);
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
        }

        /// <summary>
        /// Returns the tags the module has gathered since it was last drained; the fast-mode read
        /// loop calls it every 50 ms.
        /// </summary>
        internal virtual TagReadData[] AsyncGetTags__()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Get the tags collected by fast reading.
        /// </summary>
        public TagReadData[] AsyncGetTags()
        {
            TagReadData[] tags = null;
            try
            {
                tags = AsyncGetTags__();
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return tags;
        }

        /// <summary>
        /// Called by StopReading, by the GPI gate when a window closes, and after a failed
        /// fast-mode session.
        /// </summary>
        internal virtual void AsyncStopReading__()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Stop fast reading on the module.
        /// </summary>
        public void AsyncStopReading()
        {
            try
            {
                AsyncStopReading__();
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
        }

        /// <summary>
        /// The timeout is a ushort, so it cannot exceed 65535.
        /// </summary>
        internal virtual TagReadData ReadSingle_(ushort timeout)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Read a single tag.
        /// </summary>
        public TagReadData ReadSingle(ushort timeout)
        {
            TagReadData tag = null;
            try
            {
                tag = ReadSingle_(timeout);
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return tag;
        }

        /// <summary>
        /// write gpo value to the reader.
        /// </summary>
        /// <param name="pin">reader Gpio's number.</param>
        /// <param name="state">
        /// GPO state.
        ///<list type="bullet">
        ///<item>true: setting gpo to high level.</item>
        ///<item>false: setting gpo to low level.</item>
        ///</list>
        ///</param>
        public void GPOSet(int pin, bool state)
        {
            try
            {
                // Used by the Create overloads to drive GPO 1 and 2 low for MT_ONEANT readers.
                GPOSet__(pin, state);
                return;
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
        }

        /// <summary>
        /// To kill fiting tag.
        /// </summary>
        /// <param name="target">
        /// <list type="bullet">
        /// <item>filter: KILL if the tag matches the filter.</item>
        /// <item>null: KILL any tag found in the field.</item>
        /// </list>
        /// </param>
        /// <param name="password">
        /// kill-password to the fiting tag.
        /// </param>
        public void KillTag(TagFilter target, uint password)
        {
            try
            {
                // A null target, per the documentation above, applies the kill to any tag in the
                // field.
                KillTag__(target, password);
                return;
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
        }

        /// <summary>
        /// To lock the fiting tag.
        /// </summary>
        /// <param name="target">
        /// <list type="bullet">
        /// <item>filter: LOCK if the tag matches the filter.</item>
        /// <item>null: LOCK any tag found in the field.</item>
        /// </list>
        /// </param>
        /// <param name="action">tag lock action</param>
        public void LockTag(TagFilter target, TagLockAction action)
        {
            try
            {
                LockTag__(target, action);
                return;
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
        }

        /// <summary>
        /// Read tag count in the special milliseconds.
        /// </summary>
        /// <param name="milliseconds">the read time</param>
        /// <returns>count value</returns>
        public int ReadTagCount(int milliseconds)
        {
            // Errors are rethrown by CheckExcepion, so the 0 below is never returned after a
            // failure.
            try { return ReadTagCount__(milliseconds); }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return 0;
        }

        /// <summary>
        /// Reset the incrementally-updated tag count.
        /// </summary>
        public void ResetTagCount()
        {
            try
            {
                ResetTagCount__ ();
                return;
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
        }

        /// <summary>
        /// Read specified ISO18000-6B tag byte memory bank in the immediate inventory tag.
        /// </summary>
        /// <param name="target">tag filter.</param>
        /// <param name="bank">ISO18000-6B memory bank.</param>
        /// <param name="byteAddress">the addr of the bytes to read.</param>
        /// <param name="byteCount">count value of bytes you will read.</param>
        /// <returns>result bytes array.</returns>
        public byte[] ReadTagMemBytes(TagFilter target, ISO180006b.MemBank bank, int byteAddress, int byteCount)
        {
            // Byte addressing for ISO18000-6B banks; the 6C overload below uses word addressing.
            try { return ReadTagMemBytes__(target, bank, byteAddress, byteCount); }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return null;
        }

        /// <summary>
        /// Read specified ISO18000-6C tag word memory bank in the immediate inventory tag.
        /// </summary>
        /// <param name="target">tag filter.</param>
        /// <param name="bank">ISO18000-6C memory bank.</param>
        /// <param name="wordAddress">the addr of the words to read.</param>
        /// <param name="wordCount">count value of words you will read.</param>
        /// <returns>result words array.</returns>
        public ushort[] ReadTagMemWords(TagFilter target, Gen2.MemBank bank, int wordAddress, int wordCount)
        {
            try { return ReadTagMemWords__(target, bank, wordAddress, wordCount); }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return null;
        }

        /// <summary>
        /// Run a board EE command on the reader at the given address.
        /// </summary>
        /// <param name="addr">reader address.</param>
        /// <param name="cmdid">cmd Id.</param>
        /// <param name="timeout">time out.</param>
        /// <param name="content">Bytes content.</param>
        public static byte[] BoardEECommand(string addr, int cmdid, int timeout, byte[] content)
        {
            // Uses a temporary stream that is closed in the finally block even when the command
            // throws. An address starting with "com" must contain a colon followed by the speed:
            // "com3:115200" gives 115200. "usb" selects USB HID, and every other address is
            // treated as a TCP link.
            ByteStream bs = null;
            if (addr.StartsWith("com"))
            {
                bs = new SerialByteStream();
                bs.PhySpeed = int.Parse(addr.Split(new[] { ':' })[1]);
            }
            else if (addr.StartsWith("usb"))
                bs = new UsbHidBytesStream();
            else
                bs = new ARM7SerialOverTcpByteStream();

            // Set after PhySpeed and before Open, so the serial stream opens with the address and
            // speed already in place.
            bs.SourUrl = addr;
            try
            {
                bs.Open();
                return ARM7BootLoaderCommands.Hc32f460_EE_Commond(bs, timeout, cmdid, content);
            }
            finally
            {
                bs.Close();
            }
        }

        /// <summary>
        /// Run a board EE command on the open link of this reader.
        /// </summary>
        public virtual byte[] BoardEECommand(int cmdid, int timeout, byte[] content)
        {
            // Readers that keep an open link override this to send the command over it; the
            // default refuses.
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Default loader of EPC and user data; unsupported unless a subclass overrides it.
        /// </summary>
        internal virtual void LoadImage(byte[] epcAndUserData)
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Read specified ISO18000-6C tag temperture memory bank in the immediate inventory tag.
        /// </summary>
        /// <param name="target">tag filter.</param>
        /// <param name="bank">ISO18000-6C memory bank.</param>
        /// <param name="wordAddress">the addr of the words to read.</param>
        /// <param name="wordCount">count value of words you will read.</param>
        /// <returns>result bytes array.</returns>
        public R2000_calibration.Tagtemperture_DATA ReadTagTemperture(TagFilter target, Gen2.MemBank bank,
            int wordAddress, int wordCount, int alltime, int timeselwait, int timereadwait, ushort metaflag)
        {
            // The timing arguments are passed to the subclass unchanged; their units are defined
            // there.
            try { return ReadTagTemperture__(target, bank, wordAddress, wordCount, alltime, timeselwait, timereadwait, metaflag); }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return null;
        }

        /// <summary>
        /// Read specified ISO18000-6C tag LED memory bank in the immediate inventory tag.
        /// </summary>
        /// <param name="target">tag filter.</param>
        /// <param name="timeout">time out.</param>
        /// <param name="metaflag">meta flag.</param>
        /// <returns>result bytes array.</returns>
        public R2000_calibration.TagLED_DATA ReadTagLED(TagFilter target, int timeout, ushort metaflag)
        {
            try { return ReadTagLED__(target, timeout, metaflag); }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return null;
        }

        /// <summary>
        /// To write epc to the fiting tag.
        /// </summary>
        /// <param name="target">
        /// <list type="bullet">
        /// <item>filter: WRITE if the tag matches the filter.</item>
        /// <item>null: WRITE any tag found in the field.</item>
        /// </list>
        /// </param>
        /// <param name="epc">new epc</param>
        public void WriteTag(TagFilter target, TagData epc)
        {
            try
            {
                // A null target, per the documentation above, writes any tag in the field.
                WriteTag__(target, epc);
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
        }

        /// <summary>
        /// Write data into specified ISO18000-6B tag byte memory bank.
        /// </summary>
        /// <param name="target">tag filter.</param>
        /// <param name="bank">ISO18000-6B memory bank.</param>
        /// <param name="address">the start addr of the bytes to write.</param>
        /// <param name="data">data to write.</param>
        public void WriteTagMemBytes(TagFilter target, ISO180006b.MemBank bank, int address, byte[] data)
        {
            try { WriteTagMemBytes__(target, bank, address, data); }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
        }

        /// <summary>
        /// Write data into specified ISO18000-6C tag word memory bank.
        /// </summary>
        /// <param name="target">tag filter.</param>
        /// <param name="bank">ISO18000-6C memory bank.</param>
        /// <param name="address">the start addr of the words to write.</param>
        /// <param name="data">data to write.</param>
        public void WriteTagMemWords(TagFilter target, Gen2.MemBank bank, int address, ushort[] data)
        {
            try { WriteTagMemWords__(target, bank, address, data); }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
        }
        #endregion

        #region Protected API
        /// <summary>
        /// Returns the first user-specified protocol.
        /// </summary>
        /// <returns>TagProtocol</returns>
        protected TagProtocol GetFirstSupportedProtocol()
        {
            // Reads through ParamGet__, so failures bypass CheckExcepion; an empty protocol array
            // throws IndexOutOfRangeException.
            TagProtocol[] protocols = (TagProtocol[])this.ParamGet__("SupportedProtocols");

            return protocols[0];
        }

        /// <summary>
        /// Validates the user-specified antenna.
        /// </summary>
        /// <param name="reqAnt">User-specified antenna.</param>
        protected int ValidateAntenna(int reqAnt)
        {
            // AntennaPorts comes back as a clone when it has no get filter, so the sort in
            // ValidateParameter does not reorder the stored list.
            return ValidateParameter(reqAnt, (int[])this.ParamGet__("AntennaPorts"), "Invalid antenna");
        }

        /// <summary>
        /// Validates the user-specified protocol.
        /// </summary>
        /// <param name="reqAnt">User-specified protocol.</param>
        protected TagProtocol ValidateProtocol(TagProtocol req)
        {
            return ValidateParameter(req, (TagProtocol[])this.ParamGet__("SupportedProtocols"), "Unsupported protocol");
        }
      
        /// <summary>
        /// Validates a user-specified parameter.
        /// </summary>
        /// <param name="req">Parameter object.</param>
        /// <param name="valids">All possible values of the parameter.</param>
        /// <param name="errmsg">Error message to return.</param>
        protected T ValidateParameter<T>(T req, T[] valids, string errmsg)
        {
            // Sorts the given array in place, which BinarySearch requires. For example, valids {4,
            // 1, 2} and req 3 become {1, 2, 4}, the search returns a negative index and
            // INVALID_READER_PARAMETER is thrown. T must be comparable for Sort to succeed.
            Array.Sort(valids);

            int index = Array.BinarySearch(valids, req);

            if (index < 0)
            {
                throw new OpFaidedException(Reader_ErrCode.INVALID_READER_PARAMETER);
            }
            return req;
        }
        #endregion

        #region Raw byte stream
        /// <summary>
        /// Subclasses return their open stream here; the Create overloads store it in bs and ignore
        /// any exception.
        /// </summary>
        internal virtual ByteStream Getbytestream__()
        {
            throw new OpFaidedException(Reader_ErrCode.err_Not_Support_Op);
        }

        /// <summary>
        /// Read raw bytes from the reader connection.
        /// </summary>
        public int ReadBytes(byte[] buffer, int offset, int count)
        {
            // Returns 0 without reading when no stream was obtained; otherwise returns whatever
            // count the stream reports.
            try
            {
                if (bs != null)
                    return bs.Read(buffer, offset, count);
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
            return 0;
        }

        /// <summary>
        /// Write raw bytes to the reader connection.
        /// </summary>
        public void WriteBytes(byte[] buffer, int offset, int count)
        {
            try
            {
                if (bs != null)
                    bs.Write(buffer, offset, count);
            }
            catch (OpFaidedException exp)
            {
                CheckExcepion(exp);
            }
        }

        /// <summary>
        /// Reads one response frame, checks the header, opcode, CRC and status, and returns the
        /// frame from the header through the CRC. Non-SL frames are header, 1-byte length, opcode,
        /// 2 status bytes, data, 2 CRC bytes; SL frames use a 2-byte length, which moves the opcode
        /// and status one byte later.
        /// </summary>
        private byte[] getResp(byte opcode)
        {
            bool isSL = false;
            if (this is SLReader)
                isSL = true;
            byte[] buf = new byte[1000];
            int offset = 0;
            // The header may sit at offset 0, 1 or 2 of the first five bytes, so up to two stray
            // leading bytes are tolerated; head records that shift.
            bs.Read(buf, offset, 5);
            int head = 0;
            for (int k = 0; k < 3; k++)
            {
                if (buf[k] == M5eConstants.MSG_HEADER)
                {
                    head = k;
                    break;
                }
            }
            // Without a header, waits 1.5 s and then clears the receive buffer so the rest of the
            // broken frame is not parsed as the next response. The opcode and CRC failures below
            // do the same.
            if (buf[head] != M5eConstants.MSG_HEADER)
            {
                Thread.Sleep(1500);
                bs.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.interal_Msg_Format_err);
            }
            // Checks that the reply answers the command sent: the opcode byte follows the one-byte
            // length, or the two-byte length for SL readers.
            int opPos = 2;
            if (isSL)
                opPos = 3;
            if (buf[opPos + head] != opcode)
            {
                Thread.Sleep(1500);
                bs.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.opcode_err);
            }
            offset += 5;
            // On serial links, waits until the length byte plus 2 more bytes are buffered or
            // readTimeout ms have passed, whichever comes first.
            if (bs is SerialByteStream)
            {
                int start = Environment.TickCount;
                while (Environment.TickCount - start < bs.readTimeout)
                {
                    if (bs.BytesToread >= buf[1 + head] + 2)
                        break;
                    Thread.Sleep(10);
                }
            }
            // SL lengths are big-endian over two bytes, so 0x01, 0x04 gives 260.
            int dataLen = buf[1 + head];
            if (isSL)
                dataLen = buf[1 + head] << 8 | buf[2 + head];
            // Five bytes were already read from the frame start, so the rest is dataLen + 2 more
            // (dataLen + 3 for SL), plus head to cover the shift. For example, non-SL with head 0
            // and dataLen 4 reads 6 more bytes, for 11 = 7 + 4.
            if (isSL)
                bs.Read(buf, offset, dataLen + 3 + head);
            else
                bs.Read(buf, offset, dataLen + 2 + head);
            // Frame length: 7 + dataLen non-SL, 8 + dataLen SL, copied from the header onwards so
            // any stray leading bytes are dropped.
            byte[] resp = new byte[7 + (isSL ? dataLen + 1 : dataLen)];
            Array.Copy(buf, head, resp, 0, resp.Length);
            // Hex dump of the received frame, sent to debug output and, for M5eReader, to its two
            // log printers.
            string log = DateTime.Now.ToString() + ":" + DateTime.Now.Millisecond.ToString() + "--reader to host:";
            for (int k = 0; k < resp.Length; k++)
                log = log + " " + resp[k].ToString("X2");
            Debug.WriteLine(log);
            if (this is M5eReader)
            {
                log += "\n";
                ((M5eReader)this).PrintCmdLog(log);
            }
            if (this is M5eReader)
            {
                log += "\n";
                ((M5eReader)this).Serialcommprinter(log);
            }
            // The CRC covers every frame byte except the last two, header included, and is
            // compared with the trailing two bytes as a U16.
            byte[] crcData = new byte[resp.Length - 2];
            Array.Copy(resp, 0, crcData, 0, crcData.Length);
            byte[] crc = r902Command.calcReturnCRC(crcData);
            if (ByteConv.ToU16(resp, resp.Length - 2) != ByteConv.ToU16(crc, 0))
            {
                Thread.Sleep(1500);
                bs.ClearRecvBuffer();
                throw new OpFaidedException(Reader_ErrCode.MSG_CRC_ERROR);
            }
            // Non-zero status fails the call. For SL readers it becomes a plain Exception carrying
            // the code in hex, which the wrappers' OpFaidedException catches do not route to
            // CheckExcepion. Other readers raise an OpFaidedException built from the two bytes, so
            // 0x04, 0x00 becomes code 0x0400.
            if (isSL)
            {
                if (resp[4] + resp[5] != 0)
                    throw new Exception("error:" + (resp[4] << 8 | resp[5]).ToString("X4"));
            }
            else
            {
                if (resp[3] + resp[4] != 0)
                    throw new OpFaidedException((Reader_ErrCode)(resp[3] << 8 | resp[4]));
            }
            return resp;
        }

        /// <summary>
        /// Send a raw command and receive the response.
        /// </summary>
        /// <param name="data">command bytes.</param>
        /// <param name="timeout">time out, 0 for the stream's default.</param>
        /// <returns>response bytes.</returns>
        public byte[] SendandRev(byte[] data, int timeout)
        {
            // Logs the outgoing bytes, writes the command and returns the checked response from
            // getResp. Needs an open stream in bs, and the command must use the same frame layout
            // as its reply because its opcode byte is compared with the reply.
            string log = DateTime.Now.ToString() + ":" + DateTime.Now.Millisecond.ToString() + "--host to reader:";
            for (int k = 0; k < data.Length; k++)
                log = log + " " + data[k].ToString("X2");
            Debug.WriteLine(log);
            if (this is M5eReader)
            {
                log += "\n";
                ((M5eReader)this).PrintCmdLog(log);
            }
            if (this is M5eReader)
            {
                log += "\n";
                ((M5eReader)this).Serialcommprinter(log);
            }
            // 0 means keep the stream's current read timeout.
            if (timeout == 0)
                timeout = bs.readTimeout;
            bs.Write(data, 0, data.Length);
            // On serial links, waits up to the timeout for at least 5 bytes, the part getResp
            // reads first, before parsing starts.
            if (bs is SerialByteStream)
            {
                int start = Environment.TickCount;
                while (Environment.TickCount - start < timeout)
                {
                    if (bs.BytesToread >= 5)
                        break;
                    Thread.Sleep(10);
                }
            }
            int opPos = 2;
            if (this is SLReader)
                opPos = 3;
            // The caller's timeout applies only to this exchange; finally restores the previous
            // value even when getResp throws.
            int oldTimeout = bs.readTimeout;
            bs.readTimeout = timeout;
            try
            {
                return getResp(data[opPos]);
            }
            finally
            {
                bs.readTimeout = oldTimeout;
            }
        }
        #endregion

        #region A7Reader specific RF Param

        /// <summary>
        /// A7 specific user defined param object.
        /// </summary>
        public class UserDefinedParam
        {
            /// <summary>
            /// Param type.
            /// </summary>
            public enum ParamType : int
            {
                /// <summary>
                /// Reserved
                /// </summary>
                ParamType_None = 0,
                /// <summary>
                /// uint, less than 4096 bytes
                /// </summary>
                ParamType_Num = 1,
                /// <summary>
                /// ascii, less than 4096 bytes
                /// </summary>
                ParamType_String = 2,
                /// <summary>
                /// user defined, less than 4094 bytes
                /// </summary>
                ParamType_Bin = 3
            }
            /// <summary>
            /// This field is any null-terminated array of UTF8 characters. 
            /// The client should validate this value before passing in to API.
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// Uint input or output.
            /// </summary>
            public uint ValUint
            {
                // Reads the first four bytes of Val through ByteConv; every Val* view shares the
                // same byte buffer and none of them changes PType.
                get { return ByteConv.ToU32(Val, 0); }
                // Replaces Val with a new four-byte encoding.
                set { Val = ByteConv.EncodeU32(value); }
            }
            /// <summary>
            /// String input or output.
            /// </summary>
            public string ValString
            {
                // Decodes all of Val as UTF-8, with no terminator handling.
                get { return Encoding.UTF8.GetString(Val); }
                set { Val = Encoding.UTF8.GetBytes(value); }
            }
            /// <summary>
            /// Hex string input or output.
            /// </summary>
            public string ValHexString
            {
                // Hex view of the same bytes; the setter parses hex text into a new Val.
                get { return ByteFormat.ToHex(Val); }
                set { Val = ByteFormat.FromHex(value); }
            }
            /// <summary>
            /// Byte array input or output.
            /// </summary>
            public byte[] ValBin
            {
                get { return Val; }
                set { Val = value; }
            }
            /// <summary>
            /// IPType.
            /// </summary>
            public ParamType PType { get; set; }
            /// <summary>
            /// ByteBuffer.
            /// </summary>
            public byte[] Val { get; set; }
        }
        /// <summary>
        /// A7 Specific module param object.
        /// </summary>
        public class A7CustomParams
        {
            /// <summary>
            /// IP info.
            /// </summary>
            public ReaderIPInfo IPInfo { get; set; }
            /// <summary>
            /// Antenna power list, limited to 1 to 4 entries by the setter.
            /// </summary>
            AntPower[] Pwrs_;
            /// <summary>
            /// Relate power with Antenna
            /// </summary>
            public AntPower[] Pwrs { get { return Pwrs_; } 
                // Refuses an empty array or one longer than 4 with Invalid_parameter; a null array
                // fails when its Length is read.
                set { AntPower[] ant = value; 
                    if (ant.Length == 0 || ant.Length > 4) 
                        throw new OpFaidedException(Reader_ErrCode.Invalid_parameter);
                    Pwrs_ = ant;
                } }
            /// <summary>
            /// Freq. area.
            /// </summary>
            public Region Rg { get; set; }
            /// <summary>
            /// Hop table.
            /// </summary>
            public uint[] HopTab { get; set; }
            /// <summary>
            /// Gen2 session.
            /// </summary>
            public Session Gen2Session { get; set; }
            /// <summary>
            /// Check antenna.
            /// </summary>
            public bool IsChkAnt { get; set; }
            /// <summary>
            /// Read Duration.
            /// </summary>
            public ushort ReadDur { get; set; }
            /// <summary>
            /// Read Interval.
            /// </summary>
            public uint ReadInterval { get; set; }
            /// <summary>
            /// Gpo init state.
            /// </summary>
            public byte InitGpoState { get; set; }
            /// <summary>
            /// Gpi Trigger mode.
            /// </summary>
            public byte GpiTrigger { get; set; }
            /// <summary>
            /// Work ants.
            /// </summary>
            public int[] InvAnts { get; set; }
            /// <summary>
            /// User defined params.
            /// </summary>
            public UserDefinedParam[] UDParams { get; set; }
        }
        /// <summary>
        /// 用户程序用于获取A7特设功能参数
        /// </summary>
        /// <param name="uriString"></param>
        /// <returns></returns>
        public static A7CustomParams GetA7CustomParams(string uriString)
        {
            // Fixed five-byte prefix followed by command byte 1 and a zero two-byte length, giving
            // a request with no payload; SetA7CustomParams sends command byte 2 with the payload
            // length.
            Byte[] magic = new Byte[] { 0x49, 0x4F, 0x47, 0x45, 0x54 };
            List<Byte> cmd = new List<byte>();
            cmd.AddRange(magic); cmd.Add(1); cmd.Add(0); cmd.Add(0);
            // Always uses the serial-over-TCP stream, whatever form the address has.
            ByteStream bs = new ARM7SerialOverTcpByteStream();
            
            try
            {
                //Query A7 custom params so need this mode.
                bs.SourUrl = uriString;
                bs.Open();
                bs.readTimeout = 2000;
                Byte[] tmpBuff = new byte[4080];
                bs.Write(cmd.ToArray(), 0, cmd.Count);
                // Reply header: byte 0 must be 0xFF, bytes 1 and 2 give the payload length, byte 3
                // must echo command 1, and bytes 4 and 5 are a status code; a non-zero status is
                // thrown as that error code.
                bs.Read(tmpBuff, 0, 6);
                if (tmpBuff[0] != 0xFF)
                    throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
                if (tmpBuff[3] != 1)
                    throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
                if (tmpBuff[4] != 0 || tmpBuff[5] != 0)
                    throw new OpFaidedException((Reader_ErrCode)ByteConv.ToU16(tmpBuff, 4));
                // Big-endian: 0x00, 0x40 means 64 payload bytes, which must fit in the 4080-byte
                // buffer.
                Int32 msgLen = tmpBuff[1] << 8 | tmpBuff[2]; //payload长度和socket获取的消息长度一致.
                if (msgLen > tmpBuff.Length)
                    throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
                // The payload overwrites the header at offset 0, so parsing starts at ptr 0. The
                // stream is closed before parsing because nothing more is read.
                ByteStream.ReadAll(bs, tmpBuff, 0, msgLen);
                bs.Close();
                A7CustomParams cp = new A7CustomParams();
                Byte[] ip = new Byte[4];
                Byte[] subIp = new Byte[4];
                Byte[] gateIp = new Byte[4];
                Byte[] Mac = new Byte[6];
                int ptr = 0;
                // The fixed part is 45 bytes: 4 + 4 + 4 + 6 for addresses and MAC, 16 for four
                // antennas at 2 + 2 bytes, then session 1, antenna check 1, duration 2, interval
                // 4, GPO 1, GPI 1 and antenna count 1.
                CheckReplyRange(ptr, 45, msgLen);
                Array.Copy(tmpBuff, ptr, ip, 0, 4); ptr += 4;
                Array.Copy(tmpBuff, ptr, subIp, 0, 4); ptr += 4;
                Array.Copy(tmpBuff, ptr, gateIp, 0, 4); ptr += 4;
                Array.Copy(tmpBuff, ptr, Mac, 0, 6); ptr += 6;
                cp.IPInfo = ReaderIPInfo.Create(ip, subIp, gateIp, Mac);
                // Always four antennas, numbered 1 to 4, each with a two-byte read power followed
                // by a two-byte write power.
                cp.Pwrs = new AntPower[4];
                for (int i = 0; i < 4; i++)
                {
                    cp.Pwrs[i].AntId = (Byte)(i + 1);
                    cp.Pwrs[i].ReadPower = ByteConv.ToU16(tmpBuff, ptr); ptr += 2;
                    cp.Pwrs[i].WritePower = ByteConv.ToU16(tmpBuff, ptr); ptr += 2;
                }
                cp.Gen2Session = (Session)tmpBuff[ptr++];
                // Only the value 1 means true; any other byte reads as false.
                cp.IsChkAnt = tmpBuff[ptr++] == 1;
                cp.ReadDur = ByteConv.ToU16(tmpBuff, ptr); ptr += 2;
                cp.ReadInterval = ByteConv.ToU32(tmpBuff, ptr); ptr += 4;
                cp.InitGpoState = tmpBuff[ptr++];
                cp.GpiTrigger = tmpBuff[ptr++];
                cp.InvAnts = new int[tmpBuff[ptr++]];
                // Covers the antenna ids plus the region byte and the hop-count byte that follow
                // them.
                CheckReplyRange(ptr, cp.InvAnts.Length + 2, msgLen);
                for (int i = 0; i < cp.InvAnts.Length; i++)
                {
                    cp.InvAnts[i] = tmpBuff[ptr++];
                }
                // Translates the device's region byte: 1, 2, 7, 8, 3, 6, 10 and 0xFF map to the
                // listed regions, and any other byte gives UNSPEC. The initial cast is always
                // replaced by one of the branches.
                cp.Rg = (Region)tmpBuff[ptr];
                if (tmpBuff[ptr] == 1)
                    cp.Rg = Region.NA;
                else if (tmpBuff[ptr] == 2)
                    cp.Rg = Region.EU;
                else if (tmpBuff[ptr] == 7)
                    cp.Rg = Region.EU2;
                else if (tmpBuff[ptr] == 8)
                    cp.Rg = Region.EU3;
                else if (tmpBuff[ptr] == 3)
                    cp.Rg = Region.KR;
                else if (tmpBuff[ptr] == 6)
                    cp.Rg = Region.PRC;
                else if (tmpBuff[ptr] == 10)
                    cp.Rg = Region.PRC2;
                else if (tmpBuff[ptr] == 0xFF)
                    cp.Rg = Region.OPEN;
                else
                    cp.Rg = Region.UNSPEC;
                ptr++;
                cp.HopTab = new uint[tmpBuff[ptr++]];
                // Each hop entry is four bytes; the extra byte covers the user-parameter count
                // that follows.
                CheckReplyRange(ptr, cp.HopTab.Length * 4 + 1, msgLen);
                for (int i = 0; i < cp.HopTab.Length; i++)
                {
                    cp.HopTab[i] = ByteConv.ToU32(tmpBuff, ptr); ptr += 4;
                }
                // Each user parameter is type byte, name length byte, name bytes, two-byte value
                // length, value bytes. For example, type 1, name "ab" and a 4-byte value take 1 +
                // 1 + 2 + 2 + 4 = 10 bytes, each part checked against msgLen before it is copied.
                cp.UDParams = new UserDefinedParam[tmpBuff[ptr++]];
                for (int i = 0; i < cp.UDParams.Length; i++)
                {
                    cp.UDParams[i] = new UserDefinedParam();
                    CheckReplyRange(ptr, 2, msgLen);
                    cp.UDParams[i].PType = (UserDefinedParam.ParamType)tmpBuff[ptr++];
                    Byte[] nameBytes = new Byte[tmpBuff[ptr++]];
                    CheckReplyRange(ptr, nameBytes.Length + 2, msgLen);
                    Array.Copy(tmpBuff, ptr, nameBytes, 0, nameBytes.Length); ptr += nameBytes.Length;
                    cp.UDParams[i].Name = Encoding.UTF8.GetString(nameBytes);
                    cp.UDParams[i].Val = new Byte[ByteConv.ToU16(tmpBuff, ptr)]; ptr += 2;
                    CheckReplyRange(ptr, cp.UDParams[i].Val.Length, msgLen);
                    Array.Copy(tmpBuff, ptr, cp.UDParams[i].Val, 0, cp.UDParams[i].Val.Length); ptr += cp.UDParams[i].Val.Length;
                }
                return cp;
                
            }
            catch (Exception exp)
            {
                // Any failure, including format checks, closes the stream and rethrows; the
                // success path closed it before parsing.
                bs.Close();
                throw exp;
            }
        }
        /// <summary>
        /// Throws MSG_FORMAT_ERROR when count is negative or the span starting at ptr runs past
        /// msgLen: ptr 40, count 10, msgLen 45 gives 50 &gt; 45.
        /// </summary>
        private static void CheckReplyRange(int ptr, int count, int msgLen)
        {
            if (count < 0 || ptr + count > msgLen)
                throw new OpFaidedException(Reader_ErrCode.MSG_FORMAT_ERROR);
        }
        /// <summary>
        /// 用户程序用于设置A7特设功能参数
        /// </summary>
        /// <param name="uriString"></param>
        /// <param name="Params"></param>
        public static void SetA7CustomParams(string uriString, A7CustomParams Params)
        {
            // Builds the payload in the same layout GetA7CustomParams parses. IPInfo, InvAnts,
            // HopTab and UDParams must be non-null, and Pwrs must have four entries because
            // indexes 0 to 3 are read.
            List<Byte> cmd = new List<byte>();
            List<Byte> payload = new List<byte>();
            payload.AddRange(ReaderIPInfo.IPtoBytes(Params.IPInfo.IP));
            payload.AddRange(ReaderIPInfo.IPtoBytes(Params.IPInfo.SUBNET));
            payload.AddRange(ReaderIPInfo.IPtoBytes(Params.IPInfo.GATEWAY));
            payload.AddRange(Params.IPInfo.MACADDR);
            for (int i = 0; i < 4; i++)
            {
                payload.AddRange(ByteConv.EncodeU16(Params.Pwrs[i].ReadPower));
                payload.AddRange(ByteConv.EncodeU16(Params.Pwrs[i].WritePower));
            }
            payload.Add((Byte)Params.Gen2Session);
            if (Params.IsChkAnt)
                payload.Add(1);
            else
                payload.Add(0);
            payload.AddRange(ByteConv.EncodeU16(Params.ReadDur));
            payload.AddRange(ByteConv.EncodeU32(Params.ReadInterval));
            payload.Add(Params.InitGpoState);
            payload.Add(Params.GpiTrigger);
            // Counts and name lengths are written as a single byte each, value lengths as two
            // bytes.
            payload.Add((Byte)Params.InvAnts.Length);
            foreach (Int32 v in Params.InvAnts)
            {
                payload.Add((Byte)v);
            }
            // Uses the same region bytes the reader decodes; any other region is refused before
            // anything is sent.
            switch (Params.Rg)
            {
                case Region.NA:
                    payload.Add(1); break;
                case Region.EU:
                    payload.Add(2); break;
                case Region.EU2:
                    payload.Add(7); break;
                case Region.EU3:
                    payload.Add(8); break;
                case Region.KR:
                    payload.Add(3); break;
                case Region.PRC:
                    payload.Add(6); break;
                case Region.PRC2:
                    payload.Add(10); break;
                case Region.OPEN:
                    payload.Add(0xFF); break;
                default:
                    throw new OpFaidedException(Reader_ErrCode.Invalid_parameter);
            }
            payload.Add((Byte)Params.HopTab.Length);
            foreach (UInt32 v in Params.HopTab)
                payload.AddRange(ByteConv.EncodeU32(v));
            payload.Add((Byte)Params.UDParams.Length);
            foreach (UserDefinedParam udp in Params.UDParams)
            {
                payload.Add((Byte)udp.PType);
                Byte[] name = Encoding.UTF8.GetBytes(udp.Name);
                payload.Add((Byte)name.Length);
                payload.AddRange(name);
                payload.AddRange(ByteConv.EncodeU16((UInt16)udp.Val.Length));
                payload.AddRange(udp.Val);
            }

            // Frame: the fixed prefix, command byte 2, a two-byte payload length, then the
            // payload.
            cmd = new List<byte>();
            Byte[] magic = new Byte[] { 0x49, 0x4F, 0x47, 0x45, 0x54 };
            cmd.AddRange(magic);
            cmd.Add(2);
            Int32 payloadLen = payload.Count;
            cmd.AddRange(ByteConv.EncodeU16((UInt16)payloadLen));
            cmd.AddRange(payload);
            try
            {
                // Connects with a plain TCP client to port 8080, so uriString must be a bare host
                // name or address here. A 6-byte reply is read before closing; if it does not
                // arrive within 2 s the read throws.
                Byte[] reply = new byte[6];
                using TcpClient client = new TcpClient(uriString, 8080);
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 2000;
                stream.Write(cmd.ToArray(),0,cmd.Count);
                stream.Read(reply,0,6);
                stream.Close(); client.Close();
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        /// <summary>
        /// 构造函数，主要用于指定读写器地址，读写器的类型，以及频谱范围
        /// </summary>
        /// <param name="uriString">读写器路径</param>
        /// <param name="region">频谱范围</param>
        /// <param name="antsnum">工作天线数量</param>
        public static Reader Create(string uriString, Region region,int antsnum)
        {
            // Probes the hardware, checks antsnum against what the board and module allow, picks a
            // logical type, creates the reader through the private overload, applies default
            // parameters and finally stores antsnum as the antenna limit.
            Reader rdr = null;            
            HardwareDetails hd;
            CreateParamsv cp = new CreateParamsv();
            hd.board = MaindBoard_Type.MAINBOARD_NONE;
            hd.module = Module_Type.MODOULE_NONE;

            //无法提供额外的信息时通过硬件探测再加上天线数量创建对象
            hd.logictype = ReaderType.MT_A7_TWOANTS;
            hd.selfcheckants = 0;
            ReaderType rdrType = ReaderType.MT_A7_TWOANTS;

            // The probe result replaces the whole struct, including the fields set just above.
            hd = HardWareDetector.GetHwVer(uriString);
            

            // A7_CUSTOM readers, and integrated serial boards with no module, return an
            // ARM7M5eReader on which InitMrdr has not been called; only hwdtls_ is set, and
            // SpecAntsCnt stays -1.
            if (hd.logictype == ReaderType.A7_CUSTOM || (hd.board== MaindBoard_Type.MAINBOARD_INTEGRATED_SERIAL && hd.module == Module_Type.MODOULE_NONE))
            {
                Reader newRdr = new ARM7M5eReader();
                newRdr.hwdtls_ = hd; return newRdr;
            }
            cp.hd = hd;
            // ARM7 and WIFI boards: each module family accepts specific antenna counts. For
            // example, M5E with 16 gives MT_A7_FOURANTS, while M5E with 3 raises
            // Invalid_func_param.
            if (hd.board == MaindBoard_Type.MAINBOARD_ARM7 || hd.board == MaindBoard_Type.MAINBOARD_WIFI)
            {
                if (hd.module == Module_Type.MODOULE_M5E || hd.module == Module_Type.MODOULE_M5E_PRC)
                {
                    if (antsnum == 2 || antsnum == 1)
                        rdrType = ReaderType.MT_A7_TWOANTS;
                    else if (antsnum == 4 || antsnum == 16)
                        rdrType = ReaderType.MT_A7_FOURANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hd.module == Module_Type.MODOULE_M6E || hd.module == Module_Type.MODOULE_M6E_PRC)
                {
                    if (antsnum == 4 || antsnum == 1)
                        rdrType = ReaderType.M6_A7_FOURANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hd.module == Module_Type.MODOULE_M6E_MICRO)
                {
                    if (antsnum == 2 || antsnum == 1)
                        rdrType = ReaderType.M6_A7_FOURANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if(hd.module == Module_Type.MODOULE_M5E_C)
                {
                    rdrType = ReaderType.MT_A7_TWOANTS;
                }
                else if (hd.module == Module_Type.MODOULE_R902_MT100)
                {
                    if (antsnum == 1)
                        rdrType = ReaderType.MT100_A7;
                    else if (antsnum == 2)
                        rdrType = ReaderType.MT100_A7_TWOANTS;
                    else if (antsnum == 4)
                        rdrType = ReaderType.MT100_A7_FOURANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hd.module == Module_Type.MODOULE_SLR1100)
                {
                    if (antsnum == 4 || antsnum == 1)
                        rdrType = ReaderType.MT_A7_FOURANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hd.module == Module_Type.MODOULE_SLR5900)
                {
                    if (antsnum < 1 || antsnum > 16)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rdrType = ReaderType.MT_A7_FOURANTS;
                }
                else if (hd.module == Module_Type.MODOULE_SLR5800)
                {
                    if (antsnum < 1 || antsnum > 8)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rdrType = ReaderType.MT_A7_FOURANTS;
                }

                else if (hd.module == Module_Type.MODOULE_SLR6000)
                {
                    if (antsnum < 1 || antsnum > 8)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rdrType = ReaderType.MT_A7_FOURANTS;
                }
                else if (hd.module == Module_Type.MODOULE_SLR6100)
                {
                    if (antsnum < 1 || antsnum > 16)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rdrType = ReaderType.MT_A7_FOURANTS;
                }
                else if (hd.module == Module_Type.MODOULE_SLR5100 || hd.module == Module_Type.MODOULE_SLR5200 ||
                    hd.module == Module_Type.MODOULE_SLR5300 || hd.module == Module_Type.MODOULE_SLR3000 || 
                    hd.module == Module_Type.MODOULE_SLR3100 || hd.module == Module_Type.MODOULE_SLR3200 ||
                    hd.module == Module_Type.MODOULE_SLR1200 || hd.module == Module_Type.MODOULE_SFM2100)
                {
                    if (antsnum == 1)
                        rdrType = ReaderType.MT_A7_TWOANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hd.module == Module_Type.MODOULE_SIM7100 || hd.module == Module_Type.MODOULE_SIM7500 ||
                    hd.module == Module_Type.MODOULE_SIM7600 || hd.module == Module_Type.MODOULE_SIM3100 ||
                    hd.module == Module_Type.MODOULE_SIM3500 || hd.module == Module_Type.MODOULE_SIM3600 ||
                    hd.module == Module_Type.MODOULE_SIM5100 ||  hd.module == Module_Type.MODOULE_SIM5500 ||
                    hd.module == Module_Type.MODOULE_SIM5600)
                {
                    if (antsnum != 1)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rdrType = ReaderType.MT_A7_TWOANTS;
                }
                else if (hd.module == Module_Type.MODOULE_SIM7200 ||hd.module == Module_Type.MODOULE_SIM3200 ||
                    hd.module == Module_Type.MODOULE_SIM5200)
                {
                    if (antsnum != 4)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rdrType = ReaderType.MT_A7_TWOANTS;
                }
                else if (hd.module == Module_Type.MODOULE_SIM7300 || hd.module == Module_Type.MODOULE_SIM3300 ||
                    hd.module == Module_Type.MODOULE_SIM5300 )
                {
                    if (antsnum != 8 && antsnum != 1)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rdrType = ReaderType.MT_A7_TWOANTS;
                }
                else if (hd.module == Module_Type.MODOULE_SIM7400 || hd.module == Module_Type.MODOULE_SIM3400 ||
                    hd.module == Module_Type.MODOULE_SIM5400)
                {
                    if (antsnum != 16 && antsnum != 1)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rdrType = ReaderType.MT_A7_TWOANTS;
                }
                else
                {
                    if (hd.logictype == ReaderType.A7_CUSTOM)    //暂时无法满足A7专设读写器要求
                        return null;
                    // Any module not listed for these boards is refused.
                    throw new OpFaidedException(Reader_ErrCode.err_unknown_rdr_type);
                }
            }
            else if (hd.board == MaindBoard_Type.MAINBOARD_SERIAL || hd.board == MaindBoard_Type.MAINBOARD_INTEGRATED_SERIAL)
            {
                if (hd.module == Module_Type.MODOULE_M5E || hd.module == Module_Type.MODOULE_M5E_PRC)
                {
                    if (antsnum == 2 || antsnum == 1)
                        rdrType = ReaderType.MT_TWOANTS;
                    else if (antsnum == 4)
                        rdrType = ReaderType.MT_FOURANTS;
                    else if (antsnum == 3)
                        rdrType = ReaderType.MT_THREEANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hd.module == Module_Type.MODOULE_SLR1100)
                {
                    if (antsnum == 4 || antsnum == 1 || antsnum==16)
                        rdrType = ReaderType.MT_FOURANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }

                else if (hd.module == Module_Type.MODOULE_SLR5900)
                {
                    if (antsnum < 1 || antsnum > 16)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rdrType = ReaderType.MT_FOURANTS;
                }
                else if (hd.module == Module_Type.MODOULE_SLR5800)
                {
                    if (antsnum < 1 || antsnum > 8)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rdrType = ReaderType.MT_FOURANTS;
                }
                else if (hd.module == Module_Type.MODOULE_SLR6000)
                {
                    if (antsnum < 1 || antsnum > 8)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rdrType = ReaderType.MT_FOURANTS;
                }
                else if (hd.module == Module_Type.MODOULE_SLR6100)
                {
                    if (antsnum < 1 || antsnum > 16)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rdrType = ReaderType.MT_FOURANTS;
                }
                else if (hd.module == Module_Type.MODOULE_SIM7100 || hd.module == Module_Type.MODOULE_SIM7500 ||
                    hd.module == Module_Type.MODOULE_SIM7600 || hd.module == Module_Type.MODOULE_SIM3100 ||
                    hd.module == Module_Type.MODOULE_SIM3500 || hd.module == Module_Type.MODOULE_SIM3600 ||
                    hd.module == Module_Type.MODOULE_SIM5100 || hd.module == Module_Type.MODOULE_SIM5500 ||
                    hd.module == Module_Type.MODOULE_SIM5600 )
                {
                    if (antsnum != 1)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rdrType = ReaderType.MT_ONEANT;
                }
                else if (hd.module == Module_Type.MODOULE_SIM7200 || hd.module == Module_Type.MODOULE_SIM3200 ||
                    hd.module == Module_Type.MODOULE_SIM5200)
                {
                    if (antsnum != 4 && antsnum != 1)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rdrType = ReaderType.MT_ONEANT;
                }
                else if (hd.module == Module_Type.MODOULE_SIM7300 || hd.module == Module_Type.MODOULE_SIM3300 ||
                    hd.module == Module_Type.MODOULE_SIM5300)
                {
                    if (antsnum != 8 && antsnum != 1)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rdrType = ReaderType.MT_ONEANT;
                }
                else if (hd.module == Module_Type.MODOULE_SIM7400 || hd.module == Module_Type.MODOULE_SIM3400 ||
                    hd.module == Module_Type.MODOULE_SIM5400)
                {
                    if (antsnum != 16 && antsnum != 1)
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                    rdrType = ReaderType.MT_ONEANT;
                }
                else if (hd.module == Module_Type.MODOULE_SLR1200 || hd.module == Module_Type.MODOULE_SFM2100
                    || hd.module == Module_Type.MODOULE_SLR3000 || hd.module == Module_Type.MODOULE_SLR5100 ||
                    hd.module == Module_Type.MODOULE_SLR5200 || hd.module == Module_Type.MODOULE_SLR5300 ||
                    hd.module == Module_Type.MODOULE_SLR3100 || hd.module == Module_Type.MODOULE_SLR3200)
                {
                    if (antsnum == 1)
                        rdrType = ReaderType.MT_ONEANT;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hd.module == Module_Type.MODOULE_M5E_C)
                {
                    if (antsnum == 1)
                        rdrType = ReaderType.MT_ONEANT;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hd.module == Module_Type.MODOULE_M6E || hd.module == Module_Type.MODOULE_M6E_PRC)
                {
                    if (antsnum == 4 || antsnum == 1)
                        rdrType = ReaderType.M6_A7_FOURANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hd.module == Module_Type.MODOULE_M6E_MICRO)
                {
                    if (antsnum == 2 || antsnum == 1)
                        rdrType = ReaderType.M6_A7_FOURANTS;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hd.module == Module_Type.MODOULE_R902_MT100)
                {
                    if (antsnum == 1)
                        rdrType = ReaderType.MT100;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else if (hd.module == Module_Type.MODOULE_R902_MT200)
                {
                    if (antsnum == 1)
                        rdrType = ReaderType.MT200;
                    else
                        throw new OpFaidedException(Reader_ErrCode.Invalid_func_param);
                }
                else
                    throw new OpFaidedException(Reader_ErrCode.err_unknown_rdr_type);
            }
            else if (hd.board == MaindBoard_Type.MAINBOARD_ARM9 || hd.board == MaindBoard_Type.MAINBOARD_ARM9_WIFI 
                || hd.board == MaindBoard_Type.MAINBOARD_ARM9_V2 || hd.board == MaindBoard_Type.MAINBOARD_ARM9_WIFI_V2)
            {
                 // ARM9 boards map to SL_FOURANTS whatever antsnum is; the count is still stored
                 // as the limit at the end.
                 rdrType = ReaderType.SL_FOURANTS;
            }
            else
                throw new OpFaidedException(Reader_ErrCode.err_unknown_rdr_type);
            //接下来会进行具体类型的读写器创建
            rdr = Create(uriString, region, rdrType, cp);
            // For every other type, hwdtls_ becomes the probe result with logictype replaced by
            // the chosen type.
            if (rdrType != ReaderType.MT_A7_16ANTS) //如果是ARM7M5E读写器万一没有探测到也可以支持
            {
                hd.logictype = rdrType;
                rdr.hwdtls_ = hd;
            }
            // Defaults for non-ARM9 boards go through ParamSet__, so they bypass CheckExcepion and
            // are recorded in SettingDic for replay; any failure disconnects the new reader before
            // rethrowing.
            if (rdr.hwdtls_.board != MaindBoard_Type.MAINBOARD_ARM9 && rdr.hwdtls_.board != MaindBoard_Type.MAINBOARD_ARM9_WIFI && hd.board != MaindBoard_Type.MAINBOARD_ARM9_V2 && hd.board != MaindBoard_Type.MAINBOARD_ARM9_WIFI_V2)
            {
                //创建后设置一部分参数
                if (rdr.hwdtls_.module == Module_Type.MODOULE_M5E_PRC || rdr.hwdtls_.module == Module_Type.MODOULE_M6E_PRC)
                {
                    try { rdr.ParamSet__("Region", Region.PRC); }
                    catch (Exception e) { rdr.Disconnect(); throw e; }
                }
                if (rdr.hwdtls_.module != Module_Type.MODOULE_R902_MT100 && rdr.hwdtls_.module != Module_Type.MODOULE_R902_MT200 && rdr.hwdtls_.module != Module_Type.MODOULE_R2000)
                {
                    try {
                        rdr.ParamSet__("IsTagDataUniqueByEmddata", true);
                        rdr.ParamSet__("IsTagDataUniqueByAnt", false); }
                    catch (Exception e) { rdr.Disconnect(); throw e; }
                }
            }
            // From here on, ParamSet refuses antenna numbers above antsnum. With 4, for example, a
            // ReadPlan naming antenna 5 is rejected.
            rdr.SpecAntsCnt = antsnum; //如果指定了天线个数,那么是多天线中的一个天线. 如果为-1表示不是,没有指定,那么读写器支持所有天线
            return rdr;
        }

        /// <summary>
        /// 构造函数,主要用于指定读写器地址,和频谱范围
        /// </summary>
        /// <param name="uriString">读写器路径</param>
        /// <param name="region">频谱范围</param>
        public static Reader Create(string uriString, Region region, ReaderType type)
        {
            // Creates the subclass for an explicit logical type. M56_A7_FOURANTS probes the
            // hardware to choose between the M5E and M6E classes; any other module leaves rdr
            // null, which raises err_unknown_rdr_type. MT100 and MT200 share one class.
            Reader rdr = null;
            ReaderType useTye = type;

            if (type == ReaderType.MT_TWOANTS || type == ReaderType.MT_THREEANTS || type == ReaderType.MT_ONEANT || type == ReaderType.MT_FOURANTS)
                rdr = new NeportM5eReader();
            else if (type == ReaderType.MT_A7_FOURANTS || type == ReaderType.MT_A7_TWOANTS)
                rdr = new ARM7M5eReader();
            else if (type == ReaderType.SL_FOURANTS)
                rdr = new SLReader();
            else if (type == ReaderType.M6_A7_FOURANTS)
                rdr = new M6eReader();
            else if (type == ReaderType.M56_A7_FOURANTS)
            {
                HardwareDetails hd = HardWareDetector.GetHwVer(uriString);
                if (hd.module == Module_Type.MODOULE_M5E)
                {
                    rdr = new ARM7M5eReader();
                    useTye = ReaderType.MT_A7_FOURANTS;
                }
                else if (hd.module == Module_Type.MODOULE_M6E)
                {
                    rdr = new M6eReader();
                    useTye = ReaderType.M6_A7_FOURANTS;
                }
                    
            }
            else if (type == ReaderType.MT100)
            {
                rdr = new R902Reader();
            }
            else if (type == ReaderType.MT200)
            {
                rdr = new R902Reader();
            }
            else if (type == ReaderType.MT100_A7 || type == ReaderType.MT100_A7_TWOANTS || type == ReaderType.MT100_A7_FOURANTS)
            {
                rdr = new R902Reader.ARM7R902Reader();
            }
            if (rdr == null)
                throw new OpFaidedException(Reader_ErrCode.err_unknown_rdr_type);
            try
            {

                // InitMrdr runs with the substituted type; a failure to obtain the byte stream is
                // ignored and leaves bs null.
                rdr.InitMrdr(uriString, region, useTye);
                try { rdr.bs = rdr.Getbytestream__(); } catch (Exception) { }

                // Saved only after InitMrdr succeeded; Address and the reopen routines read them.
                rdr.path_init = uriString;
                rdr.rg_init = region;
                rdr.type_init = useTye;

                // Gives every antenna a read and write power of two thirds of the maximum,
                // dividing first: maxpwr 3100 gives 3100 / 3 = 1033, times 2 = 2066. R902 readers
                // count as one antenna.
                if (type != ReaderType.SL_FOURANTS && type != ReaderType.MT100)
                {
                    List<AntPower> antspwr = new List<AntPower>();
                    // The parameter is a boxed Int32, and unboxing requires that exact type, so it
                    // is unboxed as Int32 before narrowing to ushort.
                    ushort maxpwr = (ushort)(Int32)rdr.ParamGet__("RfPowerMax");
                    int anum = rdr is R902Reader ? 1 : ((int[])rdr.ParamGet__("AntennaPorts")).Length;
                    for (int i = 0; i < anum; i++)
                    {
                        antspwr.Add(new AntPower((Byte)(i + 1), (ushort)(maxpwr / 3 * 2), (ushort)(maxpwr / 3 * 2)));
                    }
                    // Stored through ParamSet__, so the default powers are also replayed after a
                    // reopen.
                    rdr.ParamSet__("AntPowerConf", antspwr.ToArray());
                }
                //设置工作天线.
                //手持机最大IO电流150MA,所以不能打开所有天线功率开关(多天线)
                //手持默认一个天线版本数据集第一项为1
                if (type == ReaderType.MT_ONEANT)
                {
                    // Goes through the public GPOSet, so a failure here can trigger CheckExcepion
                    // recovery before the outer catch disconnects.
                    rdr.GPOSet(1, false);
                    rdr.GPOSet(2, false);
                }

            }
            catch (Exception e) { rdr.Disconnect(); throw e; }

            return rdr;
        }

        /// <summary>
        /// Same type-to-class mapping as the public overload, but it copies the probed details into
        /// hwdtls_ before InitMrdr, applies no default antenna power, and leaves SpecAntsCnt for
        /// the caller to set.
        /// </summary>
        private static Reader Create(string uriString, Region region, ReaderType type, CreateParamsv cp)
        {
            Reader rdr = null;
            ReaderType useTye = type;

            if (type == ReaderType.MT_TWOANTS || type == ReaderType.MT_THREEANTS || type == ReaderType.MT_ONEANT || type == ReaderType.MT_FOURANTS)
                rdr = new NeportM5eReader();
            else if (type == ReaderType.MT_A7_FOURANTS || type == ReaderType.MT_A7_TWOANTS)
                rdr = new ARM7M5eReader();
            else if (type == ReaderType.SL_FOURANTS)
                rdr = new SLReader();
            else if (type == ReaderType.M6_A7_FOURANTS)
                rdr = new M6eReader();
            else if (type == ReaderType.M56_A7_FOURANTS)
            {
                HardwareDetails hd = HardWareDetector.GetHwVer(uriString);
                if (hd.module == Module_Type.MODOULE_M5E)
                {
                    rdr = new ARM7M5eReader();
                    useTye = ReaderType.MT_A7_FOURANTS;
                }
                else if (hd.module == Module_Type.MODOULE_M6E)
                {
                    rdr = new M6eReader();
                    useTye = ReaderType.M6_A7_FOURANTS;
                }
            }
            else if (type == ReaderType.MT100)
            {
                rdr = new R902Reader();
            }
            else if (type == ReaderType.MT200)
            {
                rdr = new R902Reader();
            }
            else if (type == ReaderType.MT100_A7 || type == ReaderType.MT100_A7_TWOANTS || type == ReaderType.MT100_A7_FOURANTS)
            {
                rdr = new R902Reader.ARM7R902Reader();
            }
            if (rdr == null)
                throw new OpFaidedException(Reader_ErrCode.err_unknown_rdr_type);
            try
            {
                rdr.hwdtls_ = cp.hd;
                rdr.InitMrdr(uriString, region, useTye);
                try
                {
                    rdr.bs = rdr.Getbytestream__();
                }
                catch (Exception)
                {
                }

                rdr.path_init = uriString;
                rdr.rg_init = region;
                rdr.type_init = useTye;

                if (type == ReaderType.MT_ONEANT)
                {
                    rdr.GPOSet(1, false);
                    rdr.GPOSet(2, false);
                }
            }
            catch (Exception e) { rdr.Disconnect(); throw e; }

            return rdr;
        }

        public delegate void FirmwareUpdate(float progress);

        /// <summary>
        /// Keeps up to maxerrcnt timestamps. IsTrigger fires when count - 1 are stored and the new
        /// error is under maxdursec seconds after the first; a stale first entry restarts the run
        /// from index 0.
        /// </summary>
        private class ErrCntJudge
        {
            DateTime[] dts;
            int maxdursec;
            int index;
            public ErrCntJudge(int maxerrcnt,int dursec)
            {
                dts = new DateTime[maxerrcnt];
                index = 0;
                maxdursec = dursec;
            }

            /// <summary>
            /// Callers check IsTrigger before each AddErr, so the index is reset to 0 or an
            /// exception is thrown before it reaches the end of the array.
            /// </summary>
            public void AddErr()
            {
                dts[index++] = DateTime.Now;
            }

            /// <summary>
            /// Resizes the window and drops every recorded error.
            /// </summary>
            public void ChangeParam(int maxerrcnt, int dursec)
            {
                dts = new DateTime[maxerrcnt];
                maxdursec = dursec;
                index = 0;
            }

            public bool IsTrigger(DateTime dt)
            {
                if (index == (dts.Length - 2))
                    Debug.WriteLine("---====++++1111111111111------------:" + DateTime.Now.ToString());
                if (index == (dts.Length - 1))
                {
                    // Measures from dts[0], the first error of the current run, not from the most
                    // recent one.
                    if (dt.Subtract(dts[0]).TotalSeconds < maxdursec)
                    {
                        return true;
                    }
                    else
                    {
                        index = 0;
                        return false;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Carries the probed hardware details from the antenna-count Create overload into the
        /// private overload.
        /// </summary>
        public class CreateParamsv
        {
            public HardwareDetails hd;
        }

        private static bool IsIPAddress(string uri){
            bool isIP = true;
            for (int i = 0; i < uri.Length; i++)
            {
                if ((uri[i] < '0' || uri[i] > '9') && (uri[i] != '.'))
                {
                    isIP = false;
                    break;
                }
            }
            return isIP;
        }
        #endregion

        #region Serial reader specific
        /// <summary>
        /// Creates a Reader given the URI and serial type.
        /// </summary>
        /// <param name="uriString">URI string for this Reader.</param>
        /// <param name="serialtype">serial type.</param>
        public static Reader Create(string uriString, int serialtype)
        {
            // Selects the class and two-argument InitMrdr from a numeric code: 0, 1, 2, 4, 5, 6, 7
            // and 20 are accepted, others raise err_unknown_rdr_type. No address, region or type
            // is saved, and no default parameters are applied.
            Reader rdr = null;
            try
            {
                if (0 == serialtype)
                {
                    rdr = new NeportM5eReader();
                    rdr.InitMrdr(uriString, ReaderType.MT_TWOANTS);
                }
                else if (1 == serialtype)
                {
                    rdr = new ARM7M5eReader();
                    rdr.InitMrdr(uriString, ReaderType.MT_A7_TWOANTS);
                }
                else if (2 == serialtype)
                {
                    rdr = new M6eReader();
                    rdr.InitMrdr(uriString, ReaderType.M6_A7_FOURANTS);
                }
                else if (4 == serialtype)
                {
                    rdr = new SLReader();
                    rdr.InitMrdr(uriString, ReaderType.SL_FOURANTS);
                }
                else if (5 == serialtype)
                {
                    rdr = new R902Reader();
                    rdr.InitMrdr(uriString, ReaderType.MT100);
                }
                else if (6 == serialtype || 7 == serialtype || 20 == serialtype)
                {
                    // Code 6 picks the ARM7 class unless the lower-cased address contains "com";
                    // codes 7 and 20 always use the serial class.
                    if (serialtype == 6)
                    {
                        if (uriString.ToLower().IndexOf("com") == -1)
                            rdr = new ARM7M5eReader();
                        else
                            rdr = new NeportM5eReader();
                    }
                    else
                        rdr = new NeportM5eReader();

                    // Maps the probed module to a firmware-update reader type: SLR5100 and SLR5300
                    // share one, every SIM module and any unlisted module use UpFw_E710, and M5E
                    // uses MT_ONEANT.
                    HardwareDetails hd = HardWareDetector.GetHwVer(uriString);
                    ReaderType rtype = ReaderType.MT_ONEANT;
                    switch (hd.module)
                    {
                        case Module_Type.MODOULE_SLR1100:
                            rtype = ReaderType.UpFw_SLR1100; break;
                        case Module_Type.MODOULE_SLR5900:
                            rtype = ReaderType.UpFw_SLR5900; break;
                        case Module_Type.MODOULE_SLR5800:
                            rtype = ReaderType.UpFw_SLR5800; break;
                        case Module_Type.MODOULE_SLR6000:
                            rtype = ReaderType.UpFw_SLR6000; break;
                        case Module_Type.MODOULE_SLR6100:
                            rtype = ReaderType.UpFw_SLR6100; break;
                        case Module_Type.MODOULE_SLR1200:
                            rtype = ReaderType.UpFw_SLR1200; break;
                        case Module_Type.MODOULE_SLR3000:
                            rtype = ReaderType.UpFw_SLR3000; break;
                        case Module_Type.MODOULE_SLR3100:
                            rtype = ReaderType.UpFw_SLR3100; break;
                        case Module_Type.MODOULE_SLR5100:
                        case Module_Type.MODOULE_SLR5300:
                            rtype = ReaderType.UpFw_SLR5100; break;
                        case Module_Type.MODOULE_SLR5200:
                            rtype = ReaderType.UpFw_SLR5200; break;
                        case Module_Type.MODOULE_SLR3200:
                            rtype = ReaderType.UpFw_SLR3200; break;
                        case Module_Type.MODOULE_SIM7100:
                        case Module_Type.MODOULE_SIM7200:
                        case Module_Type.MODOULE_SIM7300:
                        case Module_Type.MODOULE_SIM7400:
                        case Module_Type.MODOULE_SIM7500:
                        case Module_Type.MODOULE_SIM7600:
                        case Module_Type.MODOULE_SIM3100:
                        case Module_Type.MODOULE_SIM3200:
                        case Module_Type.MODOULE_SIM3300:
                        case Module_Type.MODOULE_SIM3400:
                        case Module_Type.MODOULE_SIM3500:
                        case Module_Type.MODOULE_SIM3600:
                        case Module_Type.MODOULE_SIM5100:
                        case Module_Type.MODOULE_SIM5200:
                        case Module_Type.MODOULE_SIM5300:
                        case Module_Type.MODOULE_SIM5400:
                        case Module_Type.MODOULE_SIM5500:
                        case Module_Type.MODOULE_SIM5600:
                            rtype = ReaderType.UpFw_E710; break;
                        case Module_Type.MODOULE_SFM2100:
                            rtype = ReaderType.UpFw_SFM2100; break;
                        case Module_Type.MODOULE_M5E:
                            rtype = ReaderType.MT_ONEANT; break;
                        default:
                            rtype = ReaderType.UpFw_E710; break;
                    }
                    rdr.InitMrdr(uriString, rtype);
                }
                else
                    throw new OpFaidedException(Reader_ErrCode.err_unknown_rdr_type);
                try
                {
                    rdr.bs = rdr.Getbytestream__();
                }
                catch (Exception)
                {
                }
                return rdr;
            }
            catch (Exception exp)
            {
                if (rdr != null)
                    rdr.Disconnect();
                throw exp;
            }
        }
        #endregion
        #region Board specific
        /// <summary>
        /// 创建一个板级的读写器对象
        /// </summary>
        /// <param name="uriString">读取器的路径</param>
        /// <param name="type">读写器的类型</param>
        /// <returns>a board level reader object</returns>
        private static Reader Create(HardwareDetails unitype, string uriString)
        {
            // Maps the probed board and module to a serial-type code. Serial boards give 0 for M5E
            // and M6E modules, 6 for the listed SLR and SIM modules and 5 for R902. ARM7 boards
            // addressed by IP give 1 for no module, 0 for M5E and M6E, and 20 otherwise. ARM9
            // boards give 4.
            int serialtype = -1;
            bool isIP = IsIPAddress(uriString);
            if (unitype.board == MaindBoard_Type.MAINBOARD_SERIAL)
            {
                if (unitype.module == Module_Type.MODOULE_M5E ||
                    unitype.module == Module_Type.MODOULE_M5E_C ||
                    unitype.module == Module_Type.MODOULE_M5E_PRC ||
                    unitype.module == Module_Type.MODOULE_M6E ||
                    unitype.module == Module_Type.MODOULE_M6E_PRC ||
                    unitype.module == Module_Type.MODOULE_M6E_MICRO)
                    serialtype = 0;
                else if (unitype.module == Module_Type.MODOULE_SLR1100 ||
                    unitype.module == Module_Type.MODOULE_SLR1200 ||
                    unitype.module == Module_Type.MODOULE_SFM2100 ||
                    unitype.module == Module_Type.MODOULE_SLR1300 ||
                    unitype.module == Module_Type.MODOULE_SLR3000 ||
                    unitype.module == Module_Type.MODOULE_SLR3100 ||
                    unitype.module == Module_Type.MODOULE_SLR3200 ||
                    unitype.module == Module_Type.MODOULE_SLR5100 ||
                    unitype.module == Module_Type.MODOULE_SLR5200 ||
                    unitype.module == Module_Type.MODOULE_SLR5300 ||
                    unitype.module == Module_Type.MODOULE_SLR5900 ||
                    unitype.module == Module_Type.MODOULE_SLR5800 ||
                    unitype.module == Module_Type.MODOULE_SLR6000 ||
                    unitype.module == Module_Type.MODOULE_SLR6100 ||
                    unitype.module == Module_Type.MODOULE_SIM3100 ||
                    unitype.module == Module_Type.MODOULE_SIM3200 ||
                    unitype.module == Module_Type.MODOULE_SIM3300 ||
                    unitype.module == Module_Type.MODOULE_SIM5100 ||
                    unitype.module == Module_Type.MODOULE_SIM5200 ||
                    unitype.module == Module_Type.MODOULE_SIM5300 ||
                    unitype.module == Module_Type.MODOULE_SIM7100 ||
                    unitype.module == Module_Type.MODOULE_SIM7200 || 
                    unitype.module == Module_Type.MODOULE_SIM7300)
                    serialtype = 6;
                else if (unitype.module == Module_Type.MODOULE_R902_MT100 || unitype.module == Module_Type.MODOULE_R902_MT200)
                    serialtype = 5;
            }
            else if (unitype.board == MaindBoard_Type.MAINBOARD_ARM7)
            {
                if (isIP)
                {
                    if (unitype.module == Module_Type.MODOULE_NONE)
                        serialtype = 1;
                    else if (unitype.module == Module_Type.MODOULE_M5E || unitype.module == Module_Type.MODOULE_M5E_C || unitype.module == Module_Type.MODOULE_M5E_PRC ||
                       unitype.module == Module_Type.MODOULE_M6E || unitype.module == Module_Type.MODOULE_M6E_PRC || unitype.module == Module_Type.MODOULE_M6E_MICRO)
                        serialtype = 0;
                    else
                        serialtype = 20;
                }
                else if (unitype.module == Module_Type.MODOULE_M5E || unitype.module == Module_Type.MODOULE_M5E_C || unitype.module == Module_Type.MODOULE_M5E_PRC ||
                   unitype.module == Module_Type.MODOULE_M6E || unitype.module == Module_Type.MODOULE_M6E_PRC || unitype.module == Module_Type.MODOULE_M6E_MICRO)
                    serialtype = 0;
                else if (unitype.module == Module_Type.MODOULE_SLR1100 || unitype.module == Module_Type.MODOULE_SLR1200 ||
                    unitype.module == Module_Type.MODOULE_SFM2100 ||
                    unitype.module == Module_Type.MODOULE_SLR1300 || unitype.module == Module_Type.MODOULE_SLR3000 ||
                    unitype.module == Module_Type.MODOULE_SLR3100 || unitype.module == Module_Type.MODOULE_SLR3200 ||
                    unitype.module == Module_Type.MODOULE_SLR5100 || unitype.module == Module_Type.MODOULE_SLR5200 ||
                    unitype.module == Module_Type.MODOULE_SLR5300 || unitype.module == Module_Type.MODOULE_SLR5900 ||
                    unitype.module == Module_Type.MODOULE_SLR5800 || unitype.module == Module_Type.MODOULE_SLR6000 ||
                    unitype.module == Module_Type.MODOULE_SLR6100 || unitype.module == Module_Type.MODOULE_SIM3100 ||
                    unitype.module == Module_Type.MODOULE_SIM3200 || unitype.module == Module_Type.MODOULE_SIM3300 ||
                    unitype.module == Module_Type.MODOULE_SIM5100 || unitype.module == Module_Type.MODOULE_SIM5200 ||
                    unitype.module == Module_Type.MODOULE_SIM5300 || unitype.module == Module_Type.MODOULE_SIM7100 ||
                    unitype.module == Module_Type.MODOULE_SIM7200 || unitype.module == Module_Type.MODOULE_SIM7300)
                    serialtype = 6;
                else if (unitype.module == Module_Type.MODOULE_R902_MT100 || unitype.module == Module_Type.MODOULE_R902_MT200)
                    serialtype = 5;
                else if (unitype.module == Module_Type.MODOULE_NONE)
                {
                    serialtype = 1;
                }
            }
            else if (unitype.board == MaindBoard_Type.MAINBOARD_ARM9 || unitype.board == MaindBoard_Type.MAINBOARD_ARM9_WIFI
                || unitype.board == MaindBoard_Type.MAINBOARD_ARM9_V2 || unitype.board == MaindBoard_Type.MAINBOARD_ARM9_WIFI_V2)
            {
                serialtype = 4;
            }
            // Combinations not covered above leave -1 and are refused with bt_can_not_reader.
            if (serialtype == -1)
                throw new OpFaidedException(Reader_ErrCode.bt_can_not_reader);
            return Create(uriString, serialtype);
        }
        /// <summary>
        /// Returns the firmware version of the reader.
        /// </summary>
        /// <param name="uriString">URI string for reader.</param>
        /// <remarks>The uri string should be retrieved with the ReaderDiscoverer class.</remarks>
        public static string GetSoftVersion(string uriString)
        {
            // Probes with GetHwVer_v2, creates a temporary reader, reads SoftwareVersion and
            // disconnects. Forcing ARM7 boards to no module selects code 1, the ARM7 class.
            string fw = "none";
            Reader rdr = null;
            HardwareDetails unitype;
            unitype = HardWareDetector.GetHwVer_v2(uriString);
            try
            {
                if (unitype.board == MaindBoard_Type.MAINBOARD_ARM7)
                    unitype.module = Module_Type.MODOULE_NONE;
                rdr = Reader.Create(unitype, uriString);
                fw = (string)rdr.ParamGet("SoftwareVersion");
                rdr.Disconnect();
            }
            catch (Exception exp)
            {
                if (rdr != null)
                    rdr.Disconnect();
                throw exp;
            }
            return fw;
        }

        /// <summary>
        /// User program called to update firmware.
        /// </summary>
        /// <param name="uriString">URI string for this reader.</param>
        /// <param name="firmwarefile">file name of the firmware.</param>
        /// <param name="uiupdate">delegate to update the progress bar.(optional, can be null)</param>
        public static void FirmwareLoadEx(string uriString, string firmwarefile, FirmwareUpdate uiupdate)
        {
            // Loads firmware through a temporary reader. The file's first five bytes are compared
            // with a fixed signature, and a match treats the module as absent, which changes the
            // board mapping to the ARM7 path. The file is opened without sharing and closed before
            // loading begins.
            Reader rdr = null;
            HardwareDetails unitype;
            unitype = HardWareDetector.GetHwVer_v2(uriString);
            FileStream fs = new FileStream(firmwarefile, FileMode.Open, FileAccess.Read, FileShare.None);
            Byte[] bt = new Byte[5];
            fs.Read(bt, 0, 5);
            if (bt[0] == 0xFD && bt[1] == 0x19 && bt[2] == 0x78 && bt[3] == 0x01 && bt[4] == 0x26)
                unitype.module = Module_Type.MODOULE_NONE; //系统维护模块或者Firmware_ARM(简单个体ARM7固件)
            fs.Close();
            // Integrated serial boards are updated through IntegratedReader at 115200, without
            // creating a Reader.
            if (unitype.board == MaindBoard_Type.MAINBOARD_INTEGRATED_SERIAL)
            {
                IntegratedReader irdr = IntegratedReader.Create(uriString, 115200);
                irdr.FirmwareLoad(firmwarefile, uiupdate);
            }
            else
            {
                bool isIP = IsIPAddress(uriString);
                try
                {
                    rdr = Reader.Create(unitype, uriString);
                    rdr.FirmwareLoad(firmwarefile, uiupdate);
                    // After a 2 s pause, ARM9 boards reached by IP and ARM7 boards without a
                    // module get BootFirmware set through ParamSet; then the link is closed.
                    Thread.Sleep(2000);
                    if (((unitype.board == MaindBoard_Type.MAINBOARD_ARM9 || unitype.board == MaindBoard_Type.MAINBOARD_ARM9_WIFI || unitype.board == MaindBoard_Type.MAINBOARD_ARM9_V2
                        || unitype.board == MaindBoard_Type.MAINBOARD_ARM9_WIFI_V2) && isIP)
                        || (unitype.board == MaindBoard_Type.MAINBOARD_ARM7 && unitype.module == Module_Type.MODOULE_NONE))
                        rdr.ParamSet("BootFirmware", true);
                    rdr.Disconnect();
                }
                catch (Exception exp)
                {
                    if (rdr != null)
                        rdr.Disconnect();
                    throw exp;
                }
            }
        }

        /// <summary>
        /// 用户程序调用去升级引导固件(A7系列专属)
        /// </summary>
        /// <param name="rdraddr">指定升级引导固件的读写器URI或者备系统路径,如果没有读到引导固件版本则会先升级bootloader状态的系统固件;如果已经有了引导固件版本则执行驱动模块的维护指令切到指定气的备系统,完成后刷引导固件然后再切回到原来的系统</param>
        /// <param name="btfile">引导固件路径名</param>
        /// <param name="uiupdate">用于升级进度条的委托</param>
        public static void BootloaderLoad(string rdraddr, string btfile, FirmwareUpdate uiupdate)
        {
            // Runs three loads in order, each with packet size 29000 and a close afterwards: a
            // fixed helper file, then btfile, then a second fixed helper. The helpers are looked
            // up in btfile's directory, rebuilt with '/' separators, so "C:\fw\boot.maf" gives
            // "C:/fw/m5e_cbt_1.0.0.0.maf". A bare file name looks them up in the current
            // directory.
            ARM7BootLoaderCommands bc = new ARM7BootLoaderCommands(rdraddr);
            string[] names = btfile.Split(new[] { '\\', '/' });
            string dirpath = "";
            for (int i = 0; i < names.Length - 1; i++)
            {
                dirpath += names[i] + "/";
            }
            bc.FirmwareLoad(dirpath + "m5e_cbt_1.0.0.0.maf", uiupdate, true,29000);//修改数据包为29000
            Thread.Sleep(2500);
            bc.Close();
            bc.FirmwareLoad(btfile, uiupdate, false,29000);//修改数据包为29000
            Thread.Sleep(2000);
            bc.Close();
            bc.FirmwareLoad(dirpath + "m5e_wbt_1.0.0.0.maf", uiupdate, true,29000);//修改数据包为29000
            bc.Close();
            // The final 10 s wait is part of the call, so the method returns only after it.
            Thread.Sleep(10000);
        }
        #endregion
    }
}
