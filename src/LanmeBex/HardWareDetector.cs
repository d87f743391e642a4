using System;
using System.Linq;
using ModuleLibrary;
using System.Threading;
using System.Diagnostics;


namespace LanmeBex
{
    class HardWareDetector
    {

        /** The M5e model. */
        private const byte MODEL_M5E = (byte)0x00;
        /** The M5e-Compact model. */
        private const byte MODEL_M5E_COMPACT = (byte)0x01;
        /** The M5e-PRC model. */
        private const byte MODEL_M5E_PRC = (byte)0x02;
        /** The M4e model. */
        private const byte MODEL_M4E = (byte)0x03;
        /** The M6e model. */
        private const byte MODEL_M6E = (byte)24;
        /** The M6e-PRC model. */
        private const byte MODEL_M6E_PRC = (byte)25;
        /** The M6e-micro model. */
        private const byte MODEL_M6E_MICRO = (byte)32;

        /** The SLR1100 model. */
        private const byte MODEL_SLR1100 = (byte)0xA0;
        /** The SLR1200 model. */
        private const byte MODEL_SLR1200 = (byte)0xA1;
        /** The SLR3000 model. */
        private const byte MODEL_SLR3000 = (byte)0xA2;
        /** The SLR5100 model. */
        private const byte MODEL_SLR5100 = (byte)0xA3;
        /** The SLR5200 model. */
        private const byte MODEL_SLR5200 = (byte)0xA4;
        /** The SLR3100 model. */
        private const byte MODEL_SLR3100 = (byte)0xA5;
        /** The SLR5300 model. */
        private const byte MODEL_SLR5300 = (byte)0xA6;
        /** The SLR3200 model. */
        private const byte MODEL_SLR3200 = (byte)0xA7;

        /** The SLR5900 model. */
        private const byte MODEL_SLR5900 = (byte)0xA9;
        /** The SLR5800 model. */
        private const byte MODEL_SLR5800 = (byte)0xA8;
        /** The SLR6000 model. */
        private const byte MODEL_SLR6000 = (byte)0xAA;
        /** The SLR6100 model. */
        private const byte MODEL_SLR6100 = (byte)0xAB;

        /** The SFM2100 model. */
        private const byte MODEL_SFM2100 = (byte)0xB1;

        /** The E710 model. */
        private const byte MODEL_E710 = (byte)0x31;
        /** The E510 model. */
        private const byte MODEL_E510 = (byte)0x32;
        /** The E310 model. */
        private const byte MODEL_E310 = (byte)0x33;
        /** The E910 model. */
        private const byte MODEL_E910 = (byte)0x34;



        static internal  Reader.HardwareDetails GetHwVer_v2(string url )
        {
            byte[] cmd_version = new byte[] { 0XFF, 0X00, 0x03, 0x1D, 0X0C };
            byte[] cmd_getostype = new byte[] { 0x49, 0x4F, 0x47, 0x45, 0x54 };
            byte[] cmd_solor_version = new byte[] { 0xAA, 0x00, 0x45, 0x1D, 0x4A };        
            byte[] cmd_update = new byte[] { 0xAA, 0x00, 0x45, 0x1D, 0x4A };
            byte[] cmd_to_r2k_app = new byte[] { 0xFF, 0x00, 0x00, 0x01, 0xcc, 0x9d };
            byte[] sound_cmd_version = new byte[] {0xFF, 0x04, 0x06, 0x00, 0x01, 0xC2, 0x00,0xA4,0x60};
      
            byte[] response = new byte[40];
            int [] speeds = new int[] { 
                115200, 
                9600}; 

      
            Reader.HardwareDetails r_d;
            r_d.board = Reader.MaindBoard_Type.MAINBOARD_NONE;
            r_d.module = Reader.Module_Type.MODOULE_NONE;
            r_d.logictype = ReaderType.MT_TWOANTS;
            r_d.selfcheckants = 0;

        
            int maxspeedcount = 0;

            bool isSpl1023 = false;
            ByteStream bs = null;
            if (url.ToLower().Contains("com"))
                bs = new SerialByteStream();
            else if (url.ToLower().Contains("usb"))
                bs = new UsbHidBytesStream();
            else 
            {
                bs = new ARM7SerialOverTcpByteStream();
                isSpl1023 = true;
            }

                
            
            bs.SourUrl = url.ToLower();
            bs. SetReconnectCnt (2);
            bs. SetConnectTimeout ( 1000 );
            try
            {
                bs.Open() ;
            }
            catch( Exception ex )
            {
                if (isSpl1023)
                {
                    try
                    {
                        bs.Close();
                        bs = new ARM7SerialOverTcpByteStream();
                        bs.SourUrl = url.ToLower();
                        bs.SetPort (8090) ;
                        bs. SetReconnectCnt (2);
                        bs. SetConnectTimeout ( 1000 );
                        bs.Open() ;
                        r_d.board = Reader.MaindBoard_Type.MAINBOARD_ARM9;
                        bs.Close();
                    }
                    catch { };
                    return r_d;
                }
                else 
                    throw ex;
            }
        
            bs.writeTimeout = 400;
            bs.readTimeout = 400;
            bs.PhySpeed = 115200;
            try
            {
                bs.Write(cmd_getostype, 0, cmd_getostype.Length);
            }
            catch (Exception ex)
            {
                bs.Close();
                throw ex;
            }
            try 
            {
                ByteStream.ReadAll( bs, response, 0, 6 );
                if (response[0] == 'S' && response[1] == 'L' && response[2] == 'P' && response[3] == 'O') 
                {
                    if (response[4] == 'T')
                        r_d.board = Reader.MaindBoard_Type.MAINBOARD_ARM9;
                    else if (response[4] == 'W')
                        r_d.board = Reader.MaindBoard_Type.MAINBOARD_ARM9_WIFI;
                    else if (response[4] == 'X')
                        r_d.board = Reader.MaindBoard_Type.MAINBOARD_ARM9_V2;
                    else if (response[4] == 'Y')
                        r_d.board = Reader.MaindBoard_Type.MAINBOARD_ARM9_WIFI_V2;
                    if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_M5E)
                        r_d.module = Reader.Module_Type.MODOULE_M5E;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_M5E_C)
                        r_d.module = Reader.Module_Type.MODOULE_M5E_C;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_M5E_PRC)
                        r_d.module = Reader.Module_Type.MODOULE_M5E_PRC;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_M6E)
                        r_d.module = Reader.Module_Type.MODOULE_M6E;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_M6E_PRC)
                        r_d.module = Reader.Module_Type.MODOULE_M6E_PRC;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_R902_M1S)
                        r_d.module = Reader.Module_Type.MODOULE_R902_MT100;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_R902_M2S)
                        r_d.module = Reader.Module_Type.MODOULE_R902_MT200;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SLR1100)
                        r_d.module = Reader.Module_Type.MODOULE_SLR1100;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_M6E_MICRO)
                        r_d.module = Reader.Module_Type.MODOULE_M6E_MICRO;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SLR1200)
                        r_d.module = Reader.Module_Type.MODOULE_SLR1200;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SLR3000)
                        r_d.module = Reader.Module_Type.MODOULE_SLR3000;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SLR3100)
                        r_d.module = Reader.Module_Type.MODOULE_SLR3100;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SLR3200)
                        r_d.module = Reader.Module_Type.MODOULE_SLR3200;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SLR5100)
                        r_d.module = Reader.Module_Type.MODOULE_SLR5100;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SLR5200)
                        r_d.module = Reader.Module_Type.MODOULE_SLR5200;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SLR5300)
                        r_d.module = Reader.Module_Type.MODOULE_SLR5300;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM3200)
                        r_d.module = Reader.Module_Type.MODOULE_SIM3200;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM5200)
                        r_d.module = Reader.Module_Type.MODOULE_SIM5200;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM7200)
                        r_d.module = Reader.Module_Type.MODOULE_SIM7200;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM3100)
                        r_d.module = Reader.Module_Type.MODOULE_SIM3100;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM5100)
                        r_d.module = Reader.Module_Type.MODOULE_SIM5100;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM7100)
                        r_d.module = Reader.Module_Type.MODOULE_SIM7100;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SFM2100)
                        r_d.module = Reader.Module_Type.MODOULE_SFM2100;
                    bs.Close();

                    return r_d;
          
                }
                else if (response[0] == 'C' && response[1] == 'U' && response[2] == 'T' && response[3] == 'O' && response[4] == 'M' && response[5] == 'D')
                {
                    bs.Close();
                    r_d.board = Reader.MaindBoard_Type.MAINBOARD_ARM7;
                    r_d.logictype = ReaderType.A7_CUSTOM;
                    return r_d;
                }
                else if (response[0] == 'Y' && response[1] == 'I' && response[2] == 'T' && response[3] == 'I' && response[4] == 'J' && response[5] == 'I')
                {
                    r_d.board = Reader.MaindBoard_Type.MAINBOARD_INTEGRATED_SERIAL;
                    r_d.logictype = ReaderType.INTEGRATEDREADER_SERIAL;
                    bs.Close();
                    return r_d;
                }
                else if (response[0] == 73 && response[1] == 79 && response[2] == 71 && response[3] == 69 && response[4] == 84)
                    r_d.board = Reader.MaindBoard_Type.MAINBOARD_ARM7;
                else
                {
                    r_d.board = Reader.MaindBoard_Type.MAINBOARD_INTEGRATED_SERIAL;
                    r_d.logictype = ReaderType.INTEGRATEDREADER_SERIAL;
                    bs.Close();
                    return r_d;
                }
            }
            catch
            {
                if (isSpl1023)
                {
                    r_d.board = Reader.MaindBoard_Type.MAINBOARD_ARM7;
                    bs.Close();
                    return r_d;
                }
                bs.Write(cmd_to_r2k_app, 0, cmd_to_r2k_app.Length);
                try
                {
                    ByteStream.ReadAll(bs, response, 0, 16);
                    r_d.board = Reader.MaindBoard_Type.MAINBOARD_ARM7;
                }
                catch 
                {
                    r_d.board = Reader.MaindBoard_Type.MAINBOARD_SERIAL;
                }
              
            }


            if (r_d.board == Reader.MaindBoard_Type.MAINBOARD_ARM7)
                maxspeedcount = 1;
            else
                maxspeedcount = 2;

            for (int i = 0; i < maxspeedcount; i++)
            {
                bs.PhySpeed = speeds[i];
                bs.Write(cmd_version, 0, cmd_version.Length);//get mudule version 
                try
                {
                    ByteStream.ReadAll(bs, response, 0, 5);
                }
                catch
                {
                    System.Diagnostics.Debug.WriteLine("33333333:" + Environment.TickCount.ToString());
                    bs.Write(cmd_solor_version, 0, cmd_solor_version.Length);
                    try
                    {
                        ByteStream.ReadAll(bs, response, 0, 7);
                        byte[] openfw = new byte[] { 0xAA, 0x00, 0x44, 0x1D, 0x4B };
                        bs.Write(openfw, 0, openfw.Length);
                        byte[] openfwresp = new byte[10];
                        ByteStream.ReadAll(bs, openfwresp, 0, openfwresp.Length); 
                        if (openfwresp[4] == 0x52 && openfwresp[5] == 0x01 )
                        {
                            r_d.module = Reader.Module_Type.MODOULE_R2000;
                        }
                        else
                        {
                            r_d.module = Reader.Module_Type.MODOULE_R902_MT100;
                        }
                        break;
                    }
                    catch
                    {
                        System.Diagnostics.Debug.WriteLine("444444444444:" + Environment.TickCount.ToString());
                    }

                    continue;
                }

             
                int fram_len = response[1];
                if (fram_len + 7 > response.Length)
                {
                    bs.Close();
                    return r_d;
                }
                try
                {
                    ByteStream.ReadAll(bs, response, 5, fram_len + 2);
                }
                catch (Exception ex)
                {
                    bs.Close();
                    throw ex;
                }
                byte[] response_junge_crc = m5eCommands.calcReturnCRC(response);
                if (response_junge_crc[0] == response[5 + fram_len] && response_junge_crc[1] == response[6 + fram_len]
                && response[0] == M5eConstants.MSG_HEADER && response[1] != 0x00 && response[2] == 0x03 && response[3] == 0x00
                && response[4] == 0x00)
                {
                    switch (response[9])
                    {
                        case MODEL_M5E:
                            r_d.module = Reader.Module_Type.MODOULE_M5E;
                            break;
                        case MODEL_M5E_PRC:
                            r_d.module = Reader.Module_Type.MODOULE_M5E_PRC;
                            break;
                        case MODEL_M5E_COMPACT:
                            r_d.module = Reader.Module_Type.MODOULE_M5E_C;
                            break;
                        case MODEL_M6E:
                            r_d.module = Reader.Module_Type.MODOULE_M6E;
                            break;
                        case MODEL_M6E_PRC:
                            r_d.module = Reader.Module_Type.MODOULE_M6E_PRC;
                            break;
                        case MODEL_M6E_MICRO:
                            r_d.module = Reader.Module_Type.MODOULE_M6E_MICRO;
                            break;

                        case MODEL_SLR1100:
                            r_d.module = Reader.Module_Type.MODOULE_SLR1100;
                            break;
                        case MODEL_SLR3000:
                            r_d.module = Reader.Module_Type.MODOULE_SLR3000;
                            break;
                        case MODEL_SLR1200:
                            r_d.module = Reader.Module_Type.MODOULE_SLR1200;
                            break;
                        case MODEL_SFM2100:
                            r_d.module = Reader.Module_Type.MODOULE_SFM2100;
                            break;
                        case MODEL_SLR3100:
                            r_d.module = Reader.Module_Type.MODOULE_SLR3100;
                            break;
                        case MODEL_SLR5100:
                            r_d.module = Reader.Module_Type.MODOULE_SLR5100;
                            break;
                        case MODEL_SLR5200:
                            r_d.module = Reader.Module_Type.MODOULE_SLR5200;
                            break;
                        case MODEL_SLR5300:
                            r_d.module = Reader.Module_Type.MODOULE_SLR5300;
                            break;
                        case MODEL_SLR5900:
                            r_d.module = Reader.Module_Type.MODOULE_SLR5900;
                            break;
                        case MODEL_SLR5800:
                            r_d.module = Reader.Module_Type.MODOULE_SLR5800;
                            break;
                        case MODEL_SLR6000:
                            r_d.module = Reader.Module_Type.MODOULE_SLR6000;
                            break;
                        case MODEL_SLR6100:
                            r_d.module = Reader.Module_Type.MODOULE_SLR6100;
                            break;
                        case MODEL_SLR3200:
                            r_d.module = Reader.Module_Type.MODOULE_SLR3200;
                            break;
                        case MODEL_E310:
                            if (response[10] == 0x00)
                                r_d.module = Reader.Module_Type.MODOULE_SIM3100;
                            else if (response[10] == 0x02)
                                r_d.module = Reader.Module_Type.MODOULE_SIM3200;
                            else if (response[10] == 0x03)
                                r_d.module = Reader.Module_Type.MODOULE_SIM3300;
                            else if (response[10] == 0x04)
                                r_d.module = Reader.Module_Type.MODOULE_SIM3400;
                            else if (response[10] == 0x10)
                                r_d.module = Reader.Module_Type.MODOULE_SIM3500;
                            else if (response[10] == 0x20)
                                r_d.module = Reader.Module_Type.MODOULE_SIM3600;
                            break;
                        case MODEL_E510:
                            if (response[10] == 0x00)
                                r_d.module = Reader.Module_Type.MODOULE_SIM5100;
                            else if (response[10] == 0x02)
                                r_d.module = Reader.Module_Type.MODOULE_SIM5200;
                            else if (response[10] == 0x03)
                                r_d.module = Reader.Module_Type.MODOULE_SIM5300;
                            else if (response[10] == 0x04)
                                r_d.module = Reader.Module_Type.MODOULE_SIM5400;
                            else if (response[10] == 0x10)
                                r_d.module = Reader.Module_Type.MODOULE_SIM5500;
                            else if (response[10] == 0x20)
                                r_d.module = Reader.Module_Type.MODOULE_SIM5600;
                            break;
                        case MODEL_E710:
                            if (response[10] == 0x00)
                                r_d.module = Reader.Module_Type.MODOULE_SIM7100;
                            else if (response[10] == 0x02)
                                r_d.module = Reader.Module_Type.MODOULE_SIM7200;
                            else if (response[10] == 0x03)
                                r_d.module = Reader.Module_Type.MODOULE_SIM7300;
                            else if (response[10] == 0x04)
                                r_d.module = Reader.Module_Type.MODOULE_SIM7400;
                            else if (response[10] == 0x10)
                                r_d.module = Reader.Module_Type.MODOULE_SIM7500;
                            else if (response[10] == 0x20)
                                r_d.module = Reader.Module_Type.MODOULE_SIM7600;
                            break;
                        case MODEL_E910:
                            r_d.module = Reader.Module_Type.MODOULE_SIM7100;
                            break;


                        default:
                            r_d.module = Reader.Module_Type.MODOULE_NONE;
                            break;


                    }
                    break;
                }
                else
                {
                    bs.Close(); 
                    return r_d;
                }

            }        
            if ( bs != null )
               bs.Close();
            System.Diagnostics.Debug.WriteLine("6666666666:" + Environment.TickCount.ToString());
            return r_d;
            
        }
        /// <summary>

        /// 判断一个字符串是否为合法IP地址

        /// </summary>

        static internal bool IsIPAddress(String input)
        { 
 
         bool is_ip = true ;

         for(int i = 0; i < input.Length; i++) 
         { 
             if(input[i] != '.' && input[i] != ':')
             {
                 if (input[i] < '0' || input[i] > '9')
                     is_ip = false;
             }

         } 
 
               return is_ip; 
 
     }
 
#if DEBUG
  
         static void AsyncFindNextHeader(byte[] MsgBuffer, int start, int datalen, out int nextpos)
        {
            nextpos = 0;
            while (true)
            {
                if (nextpos == datalen)
                    break;

                if (MsgBuffer[start + nextpos] == M5eConstants.MSG_HEADER)
                {
                    nextpos++;
                    break;
                }
            
                nextpos++;
            }
        }
        /// <summary>
        ///  Parse the data from buffer to message accord to protocol
        /// </summary>
        static int AsyncParseMsgBuffer(byte[] MsgBuffer,int TotDatalen, out int TotMsglen) 
      
        {
            int pos = 0;
            int curmsglen = 0,nextpos;
            TotMsglen = 0;
            while (true)
            {
                pos = 0;
                if ((TotDatalen - curmsglen) < (5 + 2))
                {
                    break;
                }
                //判断起始符
                if (MsgBuffer[curmsglen + pos++] != M5eConstants.MSG_HEADER)
                {
                    AsyncFindNextHeader(MsgBuffer, curmsglen + 1, (TotDatalen - curmsglen - 1), out  nextpos);

                    curmsglen = curmsglen + nextpos;
                    System.Diagnostics.Debug.WriteLine("AsyncFindNextHeader 1 " + Environment.TickCount.ToString());

                    continue;
                }

                //判断数据长度是否正确
                int dlen = MsgBuffer[curmsglen + (pos++)];//GetHead; always be positive,unsigned
                if ((dlen + 7) >(TotDatalen - curmsglen))
                {
                    System.Diagnostics.Debug.WriteLine("short bytes  " + Environment.TickCount.ToString());
                    break;
                }



                //取数据
                byte[] crc = new byte[2];
                byte[] data = new byte[dlen + 5];

                //进行校验
                Array.Copy(MsgBuffer, curmsglen, data, 0, dlen + 5);
                crc = ModuleLibrary.m5eCommands.calcReturnCRC(data);
                if (crc[0] != MsgBuffer[curmsglen + dlen + 5] || crc[1] != MsgBuffer[curmsglen + dlen + 6])
                {
                    AsyncFindNextHeader(MsgBuffer, curmsglen + 1, (TotDatalen - curmsglen - 1), out  nextpos);

                    curmsglen = curmsglen + nextpos;
                    System.Diagnostics.Debug.WriteLine("AsyncFindNextHeader 2 " + Environment.TickCount.ToString());

                    continue;
                }

                //判断操作是否正确
                if (MsgBuffer[curmsglen + (pos++)] != M5eConstants.MSG_SUCCESS)
                {
                    System.Diagnostics.Debug.WriteLine("op not be supported 1 " + Environment.TickCount.ToString());
                    return 1;
                }
                //ignore 2 byte
                //判断操作是否支持
                int opstatus = MsgBuffer[curmsglen + pos] << 8 | MsgBuffer[curmsglen + pos + 1];
                if (opstatus != 0x0000)
                {
                    System.Diagnostics.Debug.WriteLine("op not be supported 2 " + Environment.TickCount.ToString());
                    return 1;
                }
                pos += 2;
                if (MsgBuffer[curmsglen + pos] == (byte)(0x4D) && MsgBuffer[curmsglen + pos + 1] == (byte)(0x6F) )
                {
                    System.Diagnostics.Debug.WriteLine("return successfully " + Environment.TickCount.ToString());
                    return 1;
                }
                curmsglen = curmsglen + (dlen + 7);//msg len
            }//while (true)
       
            TotMsglen = curmsglen;
            return 0;
        }

         static void StopAsyncReading(ByteStream bs)
        {
            byte[] temp = new byte[1000];


            byte[] stopcmd = new byte[] { M5eConstants.MSG_HEADER, 0x0e, M5eConstants.MSG_SUCCESS, 0x4d, 0x6f, 0x64, 0x75, 0x6c, 0x65, 0x74, 0x65, 0x63, 0x68, M5eConstants.MSG_SUCCESS, 0x49, 0xf3, 0xbb, 0x03, 0x91 };

   
            bs.readTimeout = 300;

            bs.PhySpeed = 115200;
            System.Diagnostics.Debug.WriteLine("start stop reading :" + Environment.TickCount.ToString() + " FF0EAA4D6F64756C6574656368AA49F3BB0391");
            bs.Write(stopcmd, 0, stopcmd.Length);
            int reallen = 0;
            int start = 0;
            while (true)
            {

                try
                {

                    reallen = bs.Atom_Read(temp, start, 1000 - start);
                }
                catch (Exception err) 
                {
                    System.Diagnostics.Debug.WriteLine(err.ToString());
                    System.Diagnostics.Debug.WriteLine("port timeout " + Environment.TickCount.ToString());
                    return;
                }
                int HandledMsglen;
                if (AsyncParseMsgBuffer(temp, start + reallen, out  HandledMsglen) == 1)
                {
                    return;
                }
                Array.Copy(temp, HandledMsglen, temp, 0, start + reallen - HandledMsglen);
                start =start + reallen - HandledMsglen;
            }//while
        }

#endif
        static internal Reader.HardwareDetails GetHwVer(string url)
        {
            byte[] cmd_version = new byte[] { 0XFF, 0X00, 0x03, 0x1D, 0X0C };
            byte[] cmd_getostype = new byte[] { 0x49, 0x4F, 0x47, 0x45, 0x54 };
            byte[] cmd_solor_version = new byte[] { 0xAA, 0x00, 0x45, 0x1D, 0x4A };

            byte[] cmd_update = new byte[] { 0xAA, 0x00, 0x45, 0x1D, 0x4A };
            byte[] sound_cmd_version = new byte[] {0xFF, 0x04, 0x06, 0x00, 0x01, 0xC2, 0x00,0xA4,0x60};
      
            byte[] response = new byte[40];

            int [] speeds = new int[] { 
                115200, 
                9600};

            Reader.HardwareDetails r_d;
            r_d.board = Reader.MaindBoard_Type.MAINBOARD_NONE;
            r_d.module = Reader.Module_Type.MODOULE_NONE;
            r_d.logictype = ReaderType.MT_TWOANTS;
            r_d.selfcheckants = 0;

        
            int maxspeedcount = 0;
            int trysoundcnt = 0;

            ByteStream bs = null;
            bool isSpl1023 = false;

            {
                if (url.ToLower().Contains("com"))
                    bs = new SerialByteStream();
                else if (url.ToLower().Contains("usb"))
                    bs = new UsbHidBytesStream();
                else bs = new ARM7SerialOverTcpByteStream();
            }

            bs.SourUrl = url.ToLower();
            if (url.Contains(":"))
            {
                bs.SourUrl = url.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[0].ToLower();
                speeds = new int[] { 
                                   int.Parse(url.Split(new char[]{':'},StringSplitOptions.RemoveEmptyEntries)[1])};
                isSpl1023 = true;
                
            }

            bs.Open();

#if DEBUG
           StopAsyncReading(bs );
            
#endif

            if (bs is ARM7SerialOverTcpByteStream )
            {
                if (!bs.IsConnect)
                {
                    
                    System.Diagnostics.Debug.WriteLine("bs is ARM7SerialOverTcpByteStream");

 
                    bs.Close();
                    bs.Open();
                }
            }

            bs.writeTimeout = 400;
            if ( !isSpl1023  ) 
            bs.readTimeout = 400;
            else bs.readTimeout = 600;
            if ( !isSpl1023 ) 
            bs.PhySpeed = 115200;
            else  bs.PhySpeed =speeds[0] ;

            if (isSpl1023)
                System.Threading.Thread.Sleep(1000);
            bs.Write(cmd_getostype, 0, cmd_getostype.Length);
            System.Diagnostics.Debug.WriteLine("494F474554");
            try
            {
                ByteStream.ReadAll(bs, response, 0, 6);
                if (response[0] == 'S' && response[1] == 'L' && response[2] == 'P' && response[3] == 'O')
                {
                    if (response[4] == 'T')
                        r_d.board = Reader.MaindBoard_Type.MAINBOARD_ARM9;
                    else if (response[4] == 'W')
                        r_d.board = Reader.MaindBoard_Type.MAINBOARD_ARM9_WIFI;
                    else if (response[4] == 'X')
                        r_d.board = Reader.MaindBoard_Type.MAINBOARD_ARM9_V2;
                    else if (response[4] == 'Y')
                        r_d.board = Reader.MaindBoard_Type.MAINBOARD_ARM9_WIFI_V2;
                    if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_M5E)
                        r_d.module = Reader.Module_Type.MODOULE_M5E;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_M5E_C)
                        r_d.module = Reader.Module_Type.MODOULE_M5E_C;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_M5E_PRC)
                        r_d.module = Reader.Module_Type.MODOULE_M5E_PRC;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_M6E)
                        r_d.module = Reader.Module_Type.MODOULE_M6E;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_M6E_PRC)
                        r_d.module = Reader.Module_Type.MODOULE_M6E_PRC;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_R902_M1S)
                        r_d.module = Reader.Module_Type.MODOULE_R902_MT100;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_R902_M2S)
                        r_d.module = Reader.Module_Type.MODOULE_R902_MT200;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SLR1100)
                        r_d.module = Reader.Module_Type.MODOULE_SLR1100;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_M6E_MICRO)
                        r_d.module = Reader.Module_Type.MODOULE_M6E_MICRO;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SLR1200)
                        r_d.module = Reader.Module_Type.MODOULE_SLR1200;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SLR3000)
                        r_d.module = Reader.Module_Type.MODOULE_SLR3000;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SLR3100)
                        r_d.module = Reader.Module_Type.MODOULE_SLR3100;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SLR3200)
                        r_d.module = Reader.Module_Type.MODOULE_SLR3200;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SLR5100)
                        r_d.module = Reader.Module_Type.MODOULE_SLR5100;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SLR5200)
                        r_d.module = Reader.Module_Type.MODOULE_SLR5200;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SLR5300)
                        r_d.module = Reader.Module_Type.MODOULE_SLR5300;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM3200)
                        r_d.module = Reader.Module_Type.MODOULE_SIM3200;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM5200)
                        r_d.module = Reader.Module_Type.MODOULE_SIM5200;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM7200)
                        r_d.module = Reader.Module_Type.MODOULE_SIM7200;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM3100)
                        r_d.module = Reader.Module_Type.MODOULE_SIM3100;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM5100)
                        r_d.module = Reader.Module_Type.MODOULE_SIM5100;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM7100)
                        r_d.module = Reader.Module_Type.MODOULE_SIM7100;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM3300)
                        r_d.module = Reader.Module_Type.MODOULE_SIM3300;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM5300)
                        r_d.module = Reader.Module_Type.MODOULE_SIM5300;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM7300)
                        r_d.module = Reader.Module_Type.MODOULE_SIM7300;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM3400)
                        r_d.module = Reader.Module_Type.MODOULE_SIM3400;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM5400)
                        r_d.module = Reader.Module_Type.MODOULE_SIM5400;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SIM7400)
                        r_d.module = Reader.Module_Type.MODOULE_SIM7400;
                    else if (response[5] == (int)SLRfidEgType_Code.RFIDMOD_TYPE_SFM2100)
                        r_d.module = Reader.Module_Type.MODOULE_SFM2100;
                    bs.Close();

                    return r_d;
          
                }
                else if (response[0] == 'C' && response[1] == 'U' && response[2] == 'T' && response[3] == 'O' && response[4] == 'M' && response[5] == 'D')
                {
                    bs.Close();
                    r_d.board = Reader.MaindBoard_Type.MAINBOARD_ARM7;
                    r_d.logictype = ReaderType.A7_CUSTOM;
                    return r_d;
                }
                else if (response[0] == 'Y' && response[1] == 'I' && response[2] == 'T' && response[3] == 'I' && response[4] == 'J' && response[5] == 'I')
                {
                    r_d.board = Reader.MaindBoard_Type.MAINBOARD_INTEGRATED_SERIAL;
                    r_d.logictype = ReaderType.INTEGRATEDREADER_SERIAL;
                    
                }
                else if (response[0] == 73 && response[1] == 79 && response[2] == 71 && response[3] == 69 && response[4] == 84)
                {
                    System.Diagnostics.Debug.WriteLine("11111111111111111111111");
                    r_d.board = Reader.MaindBoard_Type.MAINBOARD_ARM7;
                }
                else
                {
                    r_d.board = Reader.MaindBoard_Type.MAINBOARD_INTEGRATED_SERIAL;
                    r_d.logictype = ReaderType.INTEGRATEDREADER_SERIAL;
                    bs.Close();
                    return r_d;
                }

            }
            catch
            {
                
                if (ReaderConfig.Is_No_DetectArm7)
                {
                    if (IsIPAddress(url ))
                    {
                       bs.Close();
                       throw new OpFaidedException (Reader_ErrCode.err_unknown_rdr_type );
                    }
                }

                r_d.board = Reader.MaindBoard_Type.MAINBOARD_SERIAL;
            }

           System.Diagnostics.Debug.WriteLine("22222222:" + r_d.board.ToString() + "  " + Environment.TickCount.ToString());

            while (true)
            {
                if (r_d.board == Reader.MaindBoard_Type.MAINBOARD_ARM7)
                    maxspeedcount = 1;
                else
                    maxspeedcount = 2;
                if (isSpl1023)
                    maxspeedcount = 1;

                for (int i = 0; i < maxspeedcount; i++)
                {
                    bs.PhySpeed = speeds[i];
                    bs.Write(cmd_version, 0, cmd_version.Length);//get mudule version 
                    System.Diagnostics.Debug.WriteLine("send detectm ff00031d0c");
                    try
                    {
                        ByteStream.ReadAll(bs, response, 0, 5);
                    }
                    catch
                    {
                        if (IsIPAddress(url)) 
                        continue;
                        System.Diagnostics.Debug.WriteLine("33333333:" + Environment.TickCount.ToString());
                        bs.Write(cmd_solor_version, 0, cmd_solor_version.Length);
                        try
                        {
                            ByteStream.ReadAll(bs, response, 0, 7);
                            byte[] openfw = new byte[] { 0xAA, 0x00, 0x44, 0x1D, 0x4B };
                            bs.Write(openfw, 0, openfw.Length);
                            byte[] openfwresp = new byte[10];
                            ByteStream.ReadAll(bs, openfwresp, 0, openfwresp.Length); 
                            if (openfwresp[4] == 0x52 && openfwresp[5] == 0x01 )
                            {
                                r_d.module = Reader.Module_Type.MODOULE_R2000;
                            }
                            else
                            {
                                r_d.module = Reader.Module_Type.MODOULE_R902_MT100;
                            }
                            break;
                        }
                        catch
                        {
                           System.Diagnostics.Debug.WriteLine("444444444444:" + Environment.TickCount.ToString());
                        }

                        continue;
                    }

                    int fram_len = response[1];
                    if (fram_len + 7 > response.Length)
                    {
                        bs.Close();
                        return r_d;
                    }
                    try
                    {
                        ByteStream.ReadAll(bs, response, 5, fram_len + 2);
                    }
                    catch (Exception ex)
                    {
                        bs.Close();
                        throw ex;
                    }
                    byte[] response_junge_crc = m5eCommands.calcReturnCRC(response);
                    if (response_junge_crc[0] == response[5 + fram_len] && response_junge_crc[1] == response[6 + fram_len]
                       && response[0] == M5eConstants.MSG_HEADER && response[1] !=0x00 && response[2] == 0x03 && response[3] == 0x00 
                       && response[4] == 0x00)
                    {
                        switch (response[9])
                        {
                            case MODEL_M5E:
                                r_d.module = Reader.Module_Type.MODOULE_M5E;
                                break;
                            case MODEL_M5E_PRC:
                                r_d.module = Reader.Module_Type.MODOULE_M5E_PRC;
                                break;
                            case MODEL_M5E_COMPACT:
                                r_d.module = Reader.Module_Type.MODOULE_M5E_C;
                                break;
                            case MODEL_M6E:
                                r_d.module = Reader.Module_Type.MODOULE_M6E;
                                break;
                            case MODEL_M6E_PRC:
                                r_d.module = Reader.Module_Type.MODOULE_M6E_PRC;
                                break;
                            case MODEL_M6E_MICRO:
                                r_d.module = Reader.Module_Type.MODOULE_M6E_MICRO;
                                break;

                            case MODEL_SLR1100:
                                r_d.module = Reader.Module_Type.MODOULE_SLR1100;
                                break;
                            case MODEL_SLR3000:
                                r_d.module = Reader.Module_Type.MODOULE_SLR3000;
                                break;
                            case MODEL_SLR1200:
                                r_d.module = Reader.Module_Type.MODOULE_SLR1200;
                                break;
                            case MODEL_SFM2100:
                                r_d.module = Reader.Module_Type.MODOULE_SFM2100;
                                break;
                            case MODEL_SLR3100:
                                r_d.module = Reader.Module_Type.MODOULE_SLR3100;
                                break;
                            case MODEL_SLR5100:
                                r_d.module = Reader.Module_Type.MODOULE_SLR5100;
                                break;
                            case MODEL_SLR5200:
                                r_d.module = Reader.Module_Type.MODOULE_SLR5200;
                                break;
                            case MODEL_SLR5300:
                                r_d.module = Reader.Module_Type.MODOULE_SLR5300;
                                break;
                            case MODEL_SLR3200:
                                r_d.module = Reader.Module_Type.MODOULE_SLR3200;
                                break;
                            case MODEL_SLR5900:
                                r_d.module = Reader.Module_Type.MODOULE_SLR5900;
                                break;
                            case MODEL_SLR5800:
                                r_d.module = Reader.Module_Type.MODOULE_SLR5800;
                                break;
                            case MODEL_SLR6000:
                                r_d.module = Reader.Module_Type.MODOULE_SLR6000;
                                break;
                            case MODEL_SLR6100:
                                r_d.module = Reader.Module_Type.MODOULE_SLR6100;
                                break;
                            case MODEL_E310:
                                r_d.module = Reader.Module_Type.MODOULE_NONE;
                                r_d.logictype = ReaderType.MT_ONEANT;
                                if (response[10] == 0x00)
                                {
                                    r_d.selfcheckants = 0x01;//1<<0                          
                                    r_d.module = Reader.Module_Type.MODOULE_SIM3100;
                                }
                                else if (response[10] == 0x01)
                                    r_d.selfcheckants = 0x02;//1<<1                         
                                else if (response[10] == 0x02)
                                {
                                    r_d.selfcheckants = 0x04;//1<<2                         
                                    r_d.module = Reader.Module_Type.MODOULE_SIM3200;
                                }
                                else if (response[10] == 0x03)
                                {
                                    r_d.selfcheckants = 0x08;//1<<3                       
                                    r_d.module = Reader.Module_Type.MODOULE_SIM3300;
                                }
                                else if (response[10] == 0x04)
                                {
                                    r_d.selfcheckants = 0x10;//1<<4                         
                                    r_d.module = Reader.Module_Type.MODOULE_SIM3400;
                                }
                                else if (response[10] == 0x05)
                                    r_d.selfcheckants = 0x20;//1<<5                       
                                else if (response[10] == 0x10)
                                {
                                    r_d.selfcheckants = 0x01;//1<<0                           
                                    r_d.module = Reader.Module_Type.MODOULE_SIM3500;
                                }
                                else if (response[10] == 0x20)
                                {
                                    r_d.selfcheckants = 0x01;//1<<0                         
                                    r_d.module = Reader.Module_Type.MODOULE_SIM3600;
                                }
                                break;
                            case MODEL_E510:
                                r_d.module = Reader.Module_Type.MODOULE_NONE;
                                r_d.logictype = ReaderType.MT_ONEANT;
                                if (response[10] == 0x00)
                                {
                                    r_d.selfcheckants = 0x01;
                                    r_d.module = Reader.Module_Type.MODOULE_SIM5100;
                                }
                                else if (response[10] == 0x01)
                                    r_d.selfcheckants = 0x02;                          
                                else if (response[10] == 0x02)
                                {
                                    r_d.selfcheckants = 0x04;                        
                                    r_d.module = Reader.Module_Type.MODOULE_SIM5200;
                                }
                                else if (response[10] == 0x03)
                                {
                                    r_d.selfcheckants = 0x08;                       
                                    r_d.module = Reader.Module_Type.MODOULE_SIM5300;
                                }
                                else if (response[10] == 0x04)
                                {
                                    r_d.selfcheckants = 0x10;                        
                                    r_d.module = Reader.Module_Type.MODOULE_SIM5400;
                                }
                                else if (response[10] == 0x05)
                                    r_d.selfcheckants = 0x20;                       
                                else if (response[10] == 0x10)
                                {
                                    r_d.selfcheckants = 0x01;                         
                                    r_d.module = Reader.Module_Type.MODOULE_SIM5500;
                                }
                                else if (response[10] == 0x20)
                                {
                                    r_d.selfcheckants = 0x01;                      
                                    r_d.module = Reader.Module_Type.MODOULE_SIM5600;
                                }
                                break;
                            case MODEL_E710:
                                r_d.module = Reader.Module_Type.MODOULE_NONE;
                                r_d.logictype = ReaderType.MT_ONEANT;
                                if (response[10] == 0x00)
                                {
                                    r_d.selfcheckants = 0x01;                      
                                    r_d.module = Reader.Module_Type.MODOULE_SIM7100;
                                }
                                else if (response[10] == 0x01)
                                    r_d.selfcheckants = 0x02;                         
                                else if (response[10] == 0x02)
                                {
                                    r_d.selfcheckants = 0x04;                        
                                    r_d.module = Reader.Module_Type.MODOULE_SIM7200;
                                }
                                else if (response[10] == 0x03)
                                {
                                    r_d.selfcheckants = 0x08;                         
                                    r_d.module = Reader.Module_Type.MODOULE_SIM7300;
                                }
                                else if (response[10] == 0x04)
                                {
                                    r_d.selfcheckants = 0x10;                      
                                    r_d.module = Reader.Module_Type.MODOULE_SIM7400;
                                }
                                else if (response[10] == 0x05)
                                    r_d.selfcheckants = 0x20;                      
                                else if (response[10] == 0x10)
                                {
                                    r_d.selfcheckants = 0x01;                       
                                    r_d.module = Reader.Module_Type.MODOULE_SIM7500;
                                }
                                else if (response[10] == 0x20)
                                {
                                    r_d.selfcheckants = 0x01;                      
                                    r_d.module = Reader.Module_Type.MODOULE_SIM7600;
                                }
                                break;
                            case MODEL_E910:
                                r_d.module = Reader.Module_Type.MODOULE_SIM7100;
                                break;


                            default:
                                r_d.module = Reader.Module_Type.MODOULE_NONE;
                                break;


                        }

                        if (i == 1)
                        {
                            bs.Write(sound_cmd_version, 0, sound_cmd_version.Length);//get sound version 
                            Thread.Sleep(150);
                        }
                        break;
                    }
                    else
                    {
                        bs.Close();
                        return r_d;
                    }
                }

                trysoundcnt++ ;
                if (trysoundcnt >= 2 || isSpl1023 )
                    break;

                if (r_d.module != Reader.Module_Type.MODOULE_NONE )
                    break;

                if (r_d.board != Reader.MaindBoard_Type.MAINBOARD_ARM7)
                    break;

                System.Diagnostics.Debug.WriteLine("55555555555555555555555");
                byte[] cmd = new byte[32];

                for (int i = 0; i < 32; i++)
                    cmd[i] = 0xFF;
    
                bs.Write(cmd, 0, 32);
                Thread.Sleep(5000);
                bs.Close();
                bs.Open();
            }
     
  
            if ( bs != null )
                bs.Close();
            System.Diagnostics.Debug.WriteLine("6666666666:" + Environment.TickCount.ToString());


                System.Threading.Thread.Sleep(1000);
            return r_d;
        }


        internal enum SLRfidEgType_Code : int
        {
            /** No RFID Module */
            RFIDMOD_TYPE_NONE = 0,

            /** M5e a module. */
            RFIDMOD_TYPE_M5E = 1,
            /** M5e-prc module. */
            RFIDMOD_TYPE_M5E_PRC = 2,
            /** M5e-Compact module. */
            RFIDMOD_TYPE_M5E_C = 3,

            /** M6e module. */
            RFIDMOD_TYPE_M6E = 4,
            /** M6e-prc module. */
            RFIDMOD_TYPE_M6E_PRC = 5,

            /** R902 module. */
            RFIDMOD_TYPE_R902_M1S = 6,
            /** R902 module. */
            RFIDMOD_TYPE_R902_M2S = 7,
            /** SLR1100 module. */
            RFIDMOD_TYPE_SLR1100 = 8,
            /** SLR3000 module. */
            RFIDMOD_TYPE_SLR3000 = 11,
            /** SLR1200 module. */
            RFIDMOD_TYPE_SLR1200 = 10,

            /** M6e-Micro module. */
            RFIDMOD_TYPE_M6E_MICRO = 9,

            /** SLR3100 module. */
            RFIDMOD_TYPE_SLR3100 = 12,
            /** SLR3200 module. */
            RFIDMOD_TYPE_SLR3200 = 13,
            /** SLR5100 module. */
            RFIDMOD_TYPE_SLR5100 = 14,
            /** SLR5200 module. */
            RFIDMOD_TYPE_SLR5200 = 15,
            /** SLR5300 module. */
            RFIDMOD_TYPE_SLR5300 = 16,
            /** SIM3200 module. */
            RFIDMOD_TYPE_SIM3200 = 17,
            /** SIM5200 module. */
            RFIDMOD_TYPE_SIM5200 = 18,
            /** SIM7200 module. */
            RFIDMOD_TYPE_SIM7200 = 19,
            /** SIM3100 module. */
            RFIDMOD_TYPE_SIM3100 = 20,
            /** SIM5100 module. */
            RFIDMOD_TYPE_SIM5100 = 21,
            /** SIM7100 module. */
            RFIDMOD_TYPE_SIM7100 = 22,

            /** SIM3300 module. */
            RFIDMOD_TYPE_SIM3300 = 23, 
            /** SIM5300 module. */
            RFIDMOD_TYPE_SIM5300 = 24, 
            /** SIM7300 module. */
            RFIDMOD_TYPE_SIM7300 = 25,    

            /** SIM3400 module. */
            RFIDMOD_TYPE_SIM3400 = 26, 
            /** SIM5400 module. */
            RFIDMOD_TYPE_SIM5400 = 27, 
            /** SIM7400 module. */
            RFIDMOD_TYPE_SIM7400 = 28,

            /** SFM2100 module. */
            RFIDMOD_TYPE_SFM2100 = 0xB1,
        }

    }
}
