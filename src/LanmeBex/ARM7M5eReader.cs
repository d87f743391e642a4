/*
 * Drives a reader module over a byte stream through two M5eReader subclasses: one built on an ARM7
 * command set with a separate boot-loader helper, the other on an Neport command set. In both, the
 * three-argument InitMrdr opens the transport and resets the reader. It then rebuilds tabAntsByGPO
 * from the reader type and hardware module, publishes AntennaPorts, and sets each entry's
 * isConnect from the logical antennas the module reports. The ARM7 GPI/GPO calls send short
 * ASCII-tagged commands and check the echoed header; while async reading is on, they instead clear
 * a flag, write, and poll that flag every 10 ms until it turns true or a count runs out. The
 * two-argument InitMrdr registers settings whose callbacks send commands. The ARM7 one also
 * creates btcommands, which firmware loading, stream access and disconnect rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LanmeBex
{
    /// <summary>
    /// ‰∏≤Âè£ÁöÑÊ®°Âùó‰ΩøÁî®m5eCommandsÂ•ó‰ª∂ÂÆåÊàêÊéßÂà∂
    /// ARMxÂøÖÈ°ªÂÖàËá™Ë°åÂèëÈÄÅÂõ∫‰ª∂‰∏ãËΩΩÊ®°ÂºèÔºåÂÜçÁî®m5eCommandsÂ•ó‰ª∂‰∏ãËΩΩÂõ∫‰ª∂„ÄÇÊúâ‰ºôÂÜçJNIÊèê‰æõbootFirmwareÂå∫ÂàÜ.
    /// </summary>
    class ARM7M5eReader : M5eReader
    {
        /// <summary>
        /// Â§ç‰ΩçModule
        /// </summary>
        internal override void ResetModule()
        {
            // Fills a 32-byte buffer with 0xFF and writes it in one call without reading any
            // reply; the Neport variant below sends 50 such bytes after forcing the speed to 9600.
            byte[] ptemp = new byte[32];
            for (int i = 0; i < 32; i++)
                ptemp[i] = 0xFF;
            pvtM5e.m5e.Write(ptemp, 0, 32);
        }

        /// <summary>
        /// Stays null until the two-argument InitMrdr creates it. Getbytestream__arm7 and
        /// Disconnect check for null, but FirmwareLoad uses it directly, so that overload must have
        /// run before a firmware load.
        /// </summary>
        ARM7BootLoaderCommands btcommands = null;

        /// <summary>
        /// ÂèëÈÄÅHC32F460-EEÊåá‰ª§
        /// </summary>
        /// <param name="cmdid"></param>
        /// <param name="content"></param>
        /// <returns>ËøîÂõûËô´ÁâáÊåá‰ª§</returns>
        public override byte[] BoardEECommand(int cmdid,int timeout,byte[] content)
        {
            // Passes the module stream straight to the static helper; note the helper takes
            // timeout before cmdid, the reverse of this method's parameter order.
            return ARM7BootLoaderCommands.Hc32f460_EE_Commond(pvtM5e.m5e, timeout, cmdid, content);
        }

        /// <summary>
        /// Ëé∑ÂèñGPIÁä∂ÊÄÅ
        /// </summary>
        /// <returns></returns>
        internal override GPIState[] GPIGet__()
        {

            // While async reading is active the plain IOGET exchange is not used; the method sends
            // "GIO" and waits for IsAsyncRecvGPIGet and AsyncGPIState to be filled in by the code
            // that handles async replies.
            if (m_IsAsyncReading == true)
            {
                byte[] cmdbuf = { (byte)'G', (byte)'I', (byte)'O' };
                // Cleared before the write so a true left over from an earlier request is not
                // mistaken for the reply to this one.
                IsAsyncRecvGPIGet = false;
                pvtM5e.m5e.Write(cmdbuf, 0, cmdbuf.Length);
                int count = 0;
                // The wait is derived from the transport timeout plus one second, split into 10 ms
                // polls: TransportTimeout 2000 gives 3000 ms and delayseq 300.
                int delayTimems = pvtM5e.TransportTimeout + 1000;

                int delayseq = delayTimems / 10;

                while (true)
                {
                    // Checked before each sleep, so the exception comes after exactly delayseq
                    // sleeps without a reply.
                    if (count == delayseq)
                    {
                        throw new ModuleLibrary.OpFaidedException(ModuleLibrary.Reader_ErrCode.err_IO_By_Accident);
                    }
                    System.Threading.Thread.Sleep(10);
                    if (IsAsyncRecvGPIGet == true)
                    {
                        // Bits 0 to 3 of AsyncGPIState become GpiId 1 to 4; for example 0x05 sets
                        // GPI1 and GPI3 true and the other two false.
                        GPIState[] state1 = new GPIState[4];
                        for (int i = 0; i < 4; i++)
                        {
                            state1[i] = new GPIState();
                            state1[i].GpiId = i + 1;
                            if (((AsyncGPIState >> i) & 0X01) == 1)
                                state1[i].State = true;
                            else
                                state1[i].State = false;
                        }
                        return state1;
                    }
                    count++;
                }

            }

            // Synchronous path: sends the 5 bytes "IOGET" and expects 6 back, the same five
            // letters echoed followed by one bitmask byte.
            byte[] cmdget = { (byte)'I', (byte)'O', (byte)'G', (byte)'E', (byte)'T' };
            pvtM5e.m5e.Write(cmdget, 0, cmdget.Length);
            byte[] getret = new byte[6];
            ModuleLibrary.ByteStream.ReadAll(pvtM5e.m5e, getret, 0, 6);
            // Only the echoed header is compared; the sixth byte is taken as the state mask
            // without further checks.
            if (getret[0] != (byte)'I' || getret[1] != (byte)'O' || getret[2] != (byte)'G' || getret[3] != (byte)'E' || getret[4] != (byte)'T')
                throw new ModuleLibrary.OpFaidedException(ModuleLibrary.Reader_ErrCode.MSG_FORMAT_ERROR);
            GPIState[] state = new GPIState[4];
            for (int i = 0; i < 4; i++)
            {
                state[i] = new GPIState();
                state[i].GpiId = i + 1;
                // Same bit layout as the async case: a mask of 0x0A reports GPI2 and GPI4 set.
                if (((getret[5] >> i) & 0X01) == 1)
                    state[i].State = true;
                else
                    state[i].State = false;
            }
            return state;
        }

        /// <summary>
        /// Ëé∑Âèñ‰∏Ä‰∏™GPIÁä∂ÊÄÅ
        /// </summary>
        /// <param name="pin"></param>
        /// <returns></returns>
        internal override bool GPIGet__(int pin)
        {
            // Pin is validated as 1 to 4 before any bytes are written, so an out-of-range pin
            // never reaches the module.
            if (pin < 1 || pin > 4)
                throw new ModuleLibrary.OpFaidedException(ModuleLibrary.Reader_ErrCode.INVALID_READER_PARAMETER);
            // In async mode it reuses the full four-pin query and picks index pin - 1 instead of
            // issuing a separate exchange.
            if (m_IsAsyncReading == true)
                return GPIGet__()[pin - 1].State;

            byte[] cmdget = { (byte)'I', (byte)'O', (byte)'G', (byte)'E', (byte)'T' };

            pvtM5e.m5e.Write(cmdget, 0, cmdget.Length);

            byte[] getret = new byte[6];
            ModuleLibrary.ByteStream.ReadAll(pvtM5e.m5e, getret, 0, 6);
            if (getret[0] != (byte)'I' || getret[1] != (byte)'O' || getret[2] != (byte)'G' || getret[3] != (byte)'E' || getret[4] != (byte)'T')
                throw new ModuleLibrary.OpFaidedException(ModuleLibrary.Reader_ErrCode.MSG_FORMAT_ERROR);
            // Tests bit pin - 1 of the mask; pin 3 shifts right by 2 and checks the lowest bit.
            if (((getret[5] >> (pin - 1)) & 0X01) == 1)
                return true;
            else
                return false;
        }
        /// <summary>
        /// ËÆæÁΩÆGPOÁä∂ÊÄÅ
        /// </summary>
        /// <param name="pin"></param>
        /// <param name="state"></param>
        internal override void GPOSet__(int pin, bool state)
        {
            // When the GpoTarget parameter is 1 the call goes to the base implementation before
            // this class checks the pin range, so that path applies the base class's own rules.
            int target = (int)ParamGet__("GpoTarget");
            if (target == 1)
            {
                base.GPOSet__(pin, state);
                return;
            }



            // Outputs accept pins 1 to 5, one more than the inputs handled above.
            if (pin < 1 || pin > 5)
                throw new ModuleLibrary.OpFaidedException(ModuleLibrary.Reader_ErrCode.INVALID_READER_PARAMETER);

            if (m_IsAsyncReading == true)
            {
                // Async form of the output command: the letters "SIO", a constant 1, the pin
                // number and 1 or 0 for the requested state, six bytes in total.
                byte[] SetRead = new byte[6];
                SetRead[0] = (byte)'S';
                SetRead[1] = (byte)'I';
                SetRead[2] = (byte)'O';
                //FFt_IO
                SetRead[3] = 1;
                SetRead[4] = (byte)pin;
                if (state == true)
                    SetRead[5] = 1;
                else
                    SetRead[5] = 0;

                // Flag is reset before sending so only an acknowledgement that arrives after this
                // write ends the wait.
                IsAsyncRecvGPOSet = false;
                pvtM5e.m5e.Write(SetRead, 0, SetRead.Length);
                int count = 0;
                // Unlike GPIGet__, the wait here is fixed: at most 150 polls of 10 ms, about 1.5
                // seconds, regardless of TransportTimeout.
                while (true)
                {
                    if (count == 150)
                    {
                        throw new ModuleLibrary.OpFaidedException(ModuleLibrary.Reader_ErrCode.err_IO_By_Accident);
                    }
                    System.Threading.Thread.Sleep(10);
                    if (IsAsyncRecvGPOSet == true)
                    {
                        return;
                    }
                    count++;
                }
            }
            // Synchronous form: "IOSET", a constant 1, the pin and the state byte, eight bytes;
            // the module must answer with the seven bytes "IOSETOK".
            byte[] cmdset = new byte[8];
            cmdset[0] = (byte)'I';          //               I
            cmdset[1] = (byte)'O';          //               O
            cmdset[2] = (byte)'S';
            cmdset[3] = (byte)'E';
            cmdset[4] = (byte)'T';
            cmdset[5] = 1;
            cmdset[6] = (byte)pin;
            if (state == true)
                cmdset[7] = 1;
            else
                cmdset[7] = 0;
            pvtM5e.m5e.Write(cmdset, 0, cmdset.Length);


            byte[] getret = new byte[7];
            ModuleLibrary.ByteStream.ReadAll(pvtM5e.m5e, getret, 0, 7);

            // Any of the seven reply bytes differing from "IOSETOK" raises MSG_FORMAT_ERROR; on
            // success nothing is returned.
            if (getret[0] != (byte)'I' || getret[1] != (byte)'O' || getret[2] != (byte)'S' || getret[3] != (byte)'E' || getret[4] != (byte)'T' || getret[5] != (byte)'O' || getret[6] != (byte)'K')
                throw new ModuleLibrary.OpFaidedException(ModuleLibrary.Reader_ErrCode.MSG_FORMAT_ERROR);

        }

        /// <summary>
        /// ËÆæÁΩÆÈÄö‰ø°Ê≥¢ÁâπÁéá
        /// </summary>
        public void cmdSetFWBaudRate()
        {
            // Sends the fixed four bytes "SM6E" with no rate argument and expects the two-byte
            // reply 0x4F 0x4B ("OK"); any other reply raises opcode_err. Its only caller in this
            // class, the FwBaudRate2 setting, allows just 230400.
            byte[] cmd = { (byte)'S', (byte)'M', (byte)'6', (byte)'E' };

            byte[] response = new byte[2];

            pvtM5e.m5e.Write(cmd, 0, cmd.Length);

            ModuleLibrary.ByteStream.ReadAll(pvtM5e.m5e, response, 0, 2);
            if ((response[0] != 0x4F) || (response[1] != 0x4B))
                throw new ModuleLibrary.OpFaidedException(ModuleLibrary.Reader_ErrCode.opcode_err);
        }

        /// <summary>
        /// ÊâßË°åÂÖ∑‰ΩìÁöÑÊ≥¢ÁâπÁéáÂÆöÂà∂
        /// </summary>
        /// <param name="m5e"></param>
        /// <param name="region"></param>
        protected override void SendInitCommands(ModuleLibrary.m5eCommands m5e, Region region)
        {
            // A ModuleException from bootFirmware is swallowed so protocol and region are still
            // set; exceptions of other types still propagate to the caller.
            try
            {
                m5e.bootFirmware();
            }
            catch (ModuleLibrary.ModuleException)
            {

            }

            m5e.setProtocol(ModuleLibrary.TagProtocol.GEN2);
            m5e.setRegion(RegionToM5e(region));

            // path_ is lowercased in InitMrdr, so a path such as "COM3" matches "com" and the
            // FwBaudRate2 setting is not added; any path without that substring gets it.
            if (!path_.Contains("com"))
            {
                ParamAdd("FwBaudRate2",
                    new Reader.Setting(typeof(int),
                        null,
                        true,
                        null,
                        val =>
                        {

                            // Only 230400 is accepted; any other value throws
                            // INVALID_READER_PARAMETER before a byte is sent, and the value is
                            // returned unchanged on success.
                            if ((int)val != 230400)
                            {
                                throw new ModuleLibrary.OpFaidedException(ModuleLibrary.Reader_ErrCode.INVALID_READER_PARAMETER);
                            }
                            cmdSetFWBaudRate();
                            return val;
                        }));
            }
        }

        /// <summary>
        /// ÊâßË°å‰∏ãËΩΩÂõ∫‰ª∂ÁöÑÊåá‰ª§,ÊåâÁÖßÊåáÂÆöÁöÑÊ≥¢ÁâπÁéá‰∏ãËΩΩÂõ∫‰ª∂
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="uiupdate"></param>
        public override void FirmwareLoad(string filename, Reader.FirmwareUpdate uiupdate)
        {
            // The six UpFw_ reader types load at 115200 and pass their own type through; every
            // other type loads at 9600 and is passed as MT_A7_FOURANTS.
            if (Type_ == ReaderType.UpFw_SLR1100 || Type_ == ReaderType.UpFw_SLR3200 ||
                Type_ == ReaderType.UpFw_SLR3000 || Type_ == ReaderType.UpFw_SLR3100 ||
                Type_ == ReaderType.UpFw_SLR5100 || Type_ == ReaderType.UpFw_SLR5200)
                btcommands.FirmwareLoad(filename, uiupdate, 115200, Type_);
            else
                btcommands.FirmwareLoad(filename, uiupdate, 9600, ReaderType.MT_A7_FOURANTS);
        }

        /// <summary>
        /// Returns the boot-loader helper's stream, or null when the two-argument InitMrdr has not
        /// created btcommands.
        /// </summary>
        public ModuleLibrary.ByteStream Getbytestream__arm7()
        {
            if (btcommands != null)
                return btcommands.bstream;
            return null;
        }

        /// <summary>
        /// Âº∫Âà∂ÂÅúÊ≠¢Ê®°Âùó
        /// </summary>
        public override void Disconnect()
        {
            // The boot-loader helper is closed before the base class disconnects, and only when it
            // exists.
            if (btcommands != null)
                btcommands.Close();
            base.Disconnect();
        }
        internal override void InitMrdr(string path, ReaderType type)
        {
            // Lowercased so later substring checks against "com" match regardless of how the
            // caller wrote the port name.
            path_ = path.ToLower();
            Type_ = type;
            btcommands = new ARM7BootLoaderCommands(path_);
            // The SoftwareVersion callback shortens the helper's read timeout to 1000 ms, tries
            // cmdGetSoftVersion_fw first and on any exception falls back to cmdGetSoftVersion. The
            // finally block restores the original timeout even if the fallback also throws, and
            // that exception then reaches the caller.
            ParamAdd("SoftwareVersion",
                     new Reader.Setting(typeof(string), null, false,
                        val =>
                        {
                            String s;
                            int orgtimeout = btcommands.bstream.readTimeout;
                            btcommands.bstream.readTimeout = 1000;
                            try
                            {
                                try
                                {
                                    s = btcommands.cmdGetSoftVersion_fw();
                                }
                                catch
                                {
                                    s = btcommands.cmdGetSoftVersion();
                                }
                            }
                            finally { btcommands.bstream.readTimeout = orgtimeout; }
                            return s;
                        }, null));
            // The BootFirmware callback ignores the value passed in, sends cmdBootFirmware through
            // the helper and returns null.
            ParamAdd("BootFirmware",
                new Reader.Setting(typeof(Boolean), null, true, null, val =>
                                    {
                                        btcommands.cmdBootFirmware();
                                        return null;
                                    }));
        }

        /// <summary>
        /// ARM7M5eReader InitMrdr
        /// </summary>
        /// <param name="path">port name</param>
        /// <param name="region">region</param>
        /// <param name="type">number of antennas</param>
        internal override void InitMrdr(string path, Region region, ReaderType type)
        {
            // Order matters here: the command object is created, initialised and opened on the
            // lowercased path before ResetReader is called.
            path_ = path.ToLower();
            _region = region;



            pvtM5e = new ModuleLibrary.ARM7m5eCommands();
            pvtM5e.Init(path_, type);
            pvtM5e.Open(path_);
            ResetReader();

            Type_ = type;
            Msp = new ModuleLibrary.ModuleSaveParams(this, hwdtls_.module, hwdtls_.logictype);
            // Per-connection bookkeeping is cleared and set to -1 so nothing recorded on an
            // earlier connection carries into the rebuilt antenna table.
            lastSearchAnts.Clear();

            lastChanid = -1;

            lastGPO1state = -1;
            lastGPO2state = -1;
            lastLogAnt = -1;
            lastReaderOpType = -1;

            tabAntsByGPO.Clear();
            // Builds tabAntsByGPO keyed by antenna number from 1; reader types not listed, and
            // MT_A7_FOURANTS with an unlisted module, leave the table empty.
            switch (type)
            {

                case ReaderType.MT_A7_TWOANTS:

                    // For these modules the antenna count comes from hwdtls_.selfcheckants and
                    // each key maps one-to-one, so a count of 3 gives keys 1 to 3 with matching
                    // last arguments; a count of 0 leaves the table empty.
                    if (hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7100 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7200 ||
                        hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7300 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7400 ||
                        hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7500 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7600

                        || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3100 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3200 ||
                        hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3300 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3400 ||
                        hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3500 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3600

                        || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5100 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5200 ||
                        hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5300 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5400 ||
                        hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5500 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5600)
                    {
                        int anums = hwdtls_.selfcheckants;
                        for (int i = 0; i < anums; i++)
                            tabAntsByGPO.Add(i + 1, new AntByGPO(i + 1, 0, 0, i + 1));
                    }
                    else
                    {
                        // Any other module on a two-antenna reader gets exactly two direct
                        // entries.
                        tabAntsByGPO.Add(1, new AntByGPO(1, 0, 0, 1));
                        tabAntsByGPO.Add(2, new AntByGPO(2, 0, 0, 2));
                    }


                    break;

                case ReaderType.MT_A7_FOURANTS:

                    if (hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR1100)
                    {
                        // Four keys are spread over two first arguments with a third argument of 0
                        // or 1, and their last arguments run 1, 3, 2, 4 rather than in key order;
                        // the module configuration call follows the table entries.
                        tabAntsByGPO.Add(1, new AntByGPO(1, 2, 0, 1));
                        tabAntsByGPO.Add(2, new AntByGPO(1, 2, 1, 3));
                        tabAntsByGPO.Add(3, new AntByGPO(2, 2, 0, 2));
                        tabAntsByGPO.Add(4, new AntByGPO(2, 2, 1, 4));
                        pvtM5e.setReaderConfiguration((byte)0x03, (byte)2);
                    }
                    else if (hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR5900 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR5800
                         || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR6000 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR6100)
                    {
                        int anums = 0;
                        // SLR5800 and SLR6000 get 8 direct entries, SLR5900 and SLR6100 get 16.
                        if (hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR5800 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR6000)
                            anums = 8;
                        else
                            anums = 16;

                        for (int i = 0; i < anums; i++)
                            tabAntsByGPO.Add(i + 1, new AntByGPO(i + 1, 0, 0, i + 1));
                    }

                    break;

            }
            List<int> lstants1 = new List<int>();
            foreach (int anum in tabAntsByGPO.Keys)
                lstants1.Add(anum);

            // For these modules AntennaPorts is fixed to the single port 1, whatever the table
            // built above contains.
            if (hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR3000 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR3100 || 
                hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR3200 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR5100 ||
                hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR5200 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR5300 ||
                hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR1200 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SFM2100)
                ParamAdd("AntennaPorts", new Reader.Setting(typeof(int[]), new int[] { 1 }, false));
            else
                ParamAdd("AntennaPorts", new Reader.Setting(typeof(int[]), lstants1.ToArray(), false));

            // The loop indexes the table by 1 to Count, which relies on every branch above
            // producing contiguous keys starting at 1. An entry is marked connected only when its
            // LogAntid appears in the module's list, so an empty list marks every entry
            // disconnected.
            int[] connectants = pvtM5e.GetConnectLogAnts();

            for (int i = 1; i <= tabAntsByGPO.Count; i++)
            {
                bool isconn = false;
                foreach (int cantid in connectants)
                {
                    if (cantid == tabAntsByGPO[i].LogAntid)
                    {
                        isconn = true;
                        break;
                    }
                }
                tabAntsByGPO[i].isConnect = isconn;
            }
        }
    }

    /// <summary>
    /// ‰ª•Â§™ÁΩëÊñπÂºèÈÄö‰ø°ÁöÑÊ®°Âùó
    /// </summary>
    class NeportM5eReader : M5eReader
    {

        /// <summary>
        /// ÊâßË°åÂ§ç‰ΩçModuleÁöÑÊåá‰ª§
        /// </summary>
        internal override void ResetModule()
        {
            // The line speed is forced to 9600 before the 50 bytes of 0xFF are written, so the
            // reset goes out at that rate whatever speed was in use.
            byte[] rcmd = new byte[50];
            for (int i = 0; i < 50; i++) rcmd[i] = 0xFF;
            pvtM5e.m5e.PhySpeed = 9600;
            pvtM5e.m5e.Write(rcmd, 0, 50);
        }
        protected override void SendInitCommands(ModuleLibrary.m5eCommands m5e, Region region)
        {
            // As in the ARM7 reader, a ModuleException from bootFirmware is ignored; the debug
            // lines record the tick count on each side of the call.
            try
            {
                System.Diagnostics.Debug.WriteLine("before bootFirmware:" + Environment.TickCount);
                m5e.bootFirmware();
            }
            catch (ModuleLibrary.ModuleException)
            {
            }
            System.Diagnostics.Debug.WriteLine("after bootFirmware:" + Environment.TickCount);
            // Only for paths starting with "com": a path that also contains ":" skips the speed
            // change, so "com3" is switched to 115200 while "com3:" followed by anything keeps its
            // current speed.
            if (path_.StartsWith("com"))
            {
                bool isNoBaudSetPara = false;

                bs = new ModuleLibrary.SerialByteStream();
                if (path_.Contains(":"))
                {
                    isNoBaudSetPara = true;
                }
                
                if (!isNoBaudSetPara)
                {
                    m5e.setPhySpeed(115200);
                }

            }
            // Protocol and region are set on every path, after any speed change.
            m5e.setProtocol(ModuleLibrary.TagProtocol.GEN2);
            m5e.setRegion(RegionToM5e(region));
        }

        internal override void InitMrdr(string path, ReaderType type)
        {
            path_ = path.ToLower();
            pvtM5e = new ModuleLibrary.Neportm5eCommands();
            pvtM5e.Init(path_, type);

            Type_ = type;

            // Opened before ProbeHardware. A failure of any kind during probing is caught and
            // Version.Firmware set to "unknown", so initialisation still completes.
            pvtM5e.Open(path_);

            try
            {
                ProbeHardware();
            }
            catch
            {
                Version.Firmware = "unknown";
            }

            // This reader's SoftwareVersion callback just returns the cached Version.Firmware
            // string and sends nothing to the module.
            ParamAdd("SoftwareVersion",
                     new Reader.Setting(typeof(string), null, false,
                        val =>
                        {
                            return Version.Firmware;
                        }, null));
        }

        internal override void InitMrdr(string path, Region region, ReaderType type)
        {
            path_ = path.ToLower();
            _region = region;

            pvtM5e = new ModuleLibrary.Neportm5eCommands();
            // m5eunitype is assigned before Init and Open, which the ARM7 reader does not do.
            pvtM5e.m5eunitype = this.hwdtls_;
            pvtM5e.Init(path_, type);
            pvtM5e.Open(path_);
            ResetReader();


            Type_ = type;

            Msp = new ModuleLibrary.ModuleSaveParams(this, hwdtls_.module, hwdtls_.logictype);
            lastSearchAnts.Clear();

            lastChanid = -1;
            lastGPO1state = -1;
            lastGPO2state = -1;
            lastLogAnt = -1;
            lastReaderOpType = -1;

            tabAntsByGPO.Clear();
            switch (type)
            {

                // Two-antenna readers always get two direct entries here, with no per-module
                // variant.
                case ReaderType.MT_TWOANTS:
                    tabAntsByGPO.Add(1, new AntByGPO(1, 0, 0, 1));
                    tabAntsByGPO.Add(2, new AntByGPO(2, 0, 0, 2));
                    break;
                case ReaderType.MT_FOURANTS:

                    if (hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR1100)
                    {
                        tabAntsByGPO.Add(1, new AntByGPO(1, 2, 0, 1));
                        tabAntsByGPO.Add(2, new AntByGPO(1, 2, 1, 3));
                        tabAntsByGPO.Add(3, new AntByGPO(2, 2, 0, 2));
                        tabAntsByGPO.Add(4, new AntByGPO(2, 2, 1, 4));
                        pvtM5e.setReaderConfiguration((byte)0x03, (byte)2);
                    }
                    else if (hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR5900 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR5800
                         || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR6000 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR6100)
                    {
                        int anums = 0;
                        if (hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR5800 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SLR6000)
                            anums = 8;
                        else
                            anums = 16;

                        for (int i = 0; i < anums; i++)
                            tabAntsByGPO.Add(i + 1, new AntByGPO(i + 1, 0, 0, i + 1));
                    }


                    break;
                // Three keys map to a first argument of 2, 1, 1 with last arguments 2, 5 and 1, so
                // key 2 carries logical antenna 5; the configuration call is made with 1 instead
                // of the 2 used for SLR1100.
                case ReaderType.MT_THREEANTS:

                    tabAntsByGPO.Add(1, new AntByGPO(2, 0, 0, 2));
                    tabAntsByGPO.Add(2, new AntByGPO(1, 1, 1, 5));
                    tabAntsByGPO.Add(3, new AntByGPO(1, 1, 0, 1));
                    pvtM5e.setReaderConfiguration((byte)0x03, (byte)1);
                    break;

                case ReaderType.MT_ONEANT:

                    // Same selfcheckants rule as the ARM7 two-antenna case; any other module gets
                    // a single direct entry.
                    if (hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7100 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7200 ||
                        hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7300 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7400 ||
                        hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7500 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM7600

                        || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3100 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3200 ||
                        hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3300 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3400 ||
                        hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3500 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM3600

                        || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5100 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5200 ||
                        hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5300 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5400 ||
                        hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5500 || hwdtls_.module == LanmeBex.Reader.Module_Type.MODOULE_SIM5600)
                    {
                        int anums = hwdtls_.selfcheckants;
                        for (int i = 0; i < anums; i++)
                            tabAntsByGPO.Add(i + 1, new AntByGPO(i + 1, 0, 0, i + 1));
                    }
                    else
                    {
                        tabAntsByGPO.Add(1, new AntByGPO(1, 0, 0, 1));
                    }
                    break;
            }
            List<int> lstants1 = new List<int>();
            foreach (int anum in tabAntsByGPO.Keys)
                lstants1.Add(anum);

            // Unlike the ARM7 reader, AntennaPorts here always lists every key of the table.
            ParamAdd("AntennaPorts", new Reader.Setting(typeof(int[]), lstants1.ToArray(), false));

            // Same connection marking as the ARM7 reader; it also relies on the keys being 1 to
            // Count, which each branch of this switch produces.
            int[] connectants = pvtM5e.GetConnectLogAnts();

            for (int i = 1; i <= tabAntsByGPO.Count; i++)
            {
                bool isconn = false;
                foreach (int cantid in connectants)
                {
                    if (cantid == tabAntsByGPO[i].LogAntid)
                    {
                        isconn = true;
                        break;
                    }
                }
                tabAntsByGPO[i].isConnect = isconn;
            }
        }
    }
}
