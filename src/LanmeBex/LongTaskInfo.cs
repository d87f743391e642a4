/*
 * Holds the settings of a long-running tag task in one mutable object. These cover GPI trigger and
 * GPO drive bitmaps, the antenna list and inventory timing, protocol and bank parameters for
 * reading or writing, the upload endpoint and interval, and the start action. Properties pass
 * straight to their backing fields without validation, and arrays are held by reference.
 */
using System;

namespace LanmeBex
{
    public class LongTaskInfo
    {
        /// <summary>
        /// Same names and values as the enums in LongTaskExtInfo, yet separate types, so values
        /// cross between the two classes only by a cast.
        /// </summary>
        public enum LongTaskAction
        {
            LTA_Start_None = 0x00, LTA_Start_PowerOn = 0x01, LTA_Start_Instant = 0x02
        }
        public enum StopLongTaskAction
        {
            SLA_Stop_None = 0x00, SLA_Stop_LongTask = 0x01, SLA_Stop_LongTask_And_Modify_Conf = 0x02
        }

        /// <summary>
        /// Control action by reader
        /// </summary>
        public enum TagOpType
        {
            /// <summary>
            /// Values run 0 to 3; TagOp_None is OpType's default and means no operation has been
            /// chosen.
            /// </summary>
            TagOp_None = 0x00,
            TagOp_SearchTag = 0x01,
            TagOp_SearchTagAndReadBank = 0x02,
            TagOp_SearchTagAndWriteBank = 0x03,
        }

        //GPI settings
        private bool IsTriggerByGpi_;
        /// <summary>
        /// The flag and the two bitmaps are stored independently; the flag does not gate them
        /// within this class.
        /// </summary>
        public bool IsTriggerByGpi
        {
            get { return IsTriggerByGpi_; }
            set { IsTriggerByGpi_ = value; }
        }
        private byte OpGpiBitMap_;
        public byte OpGpiBitMap
        {
            get { return OpGpiBitMap_; }
            set { OpGpiBitMap_ = value; }
        }
        private byte StopGpiBitMap_;
        public byte StopGpiBitMap
        {
            get { return StopGpiBitMap_; }
            set { StopGpiBitMap_ = value; }
        }

        //GPO settings
        private bool IsDriveGpo_;
        public bool IsDriveGpo
        {
            get { return IsDriveGpo_; }
            set { IsDriveGpo_ = value; }
        }
        private byte DefaultGpoBitMap_;
        public byte DefaultGpoBitMap
        {
            get { return DefaultGpoBitMap_; }
            set { DefaultGpoBitMap_ = value; }
        }
        private byte SuccesGpoBitMap_;
        public byte SuccesGpoBitMap
        {
            get { return SuccesGpoBitMap_; }
            set { SuccesGpoBitMap_ = value; }
        }
        private byte SucGpoBitMapDur_;
        public byte SucGpoBitMapDur
        {
            get { return SucGpoBitMapDur_; }
            set { SucGpoBitMapDur_ = value; }
        }

        //Antenna operation list
        private int[] OpAnts_ = null;
        public int[] OpAnts
        {
            get { return OpAnts_; }
            set { OpAnts_ = value; }
        }

        //Inventory duration for each time
        private int InvDur_ = 0;
        public int InvDur
        {
            get { return InvDur_; }
            set { InvDur_ = value; }
        }

        /// <summary>
        /// Defaults to TagProtocol.NONE, so an untouched object names no protocol.
        /// </summary>
        private TagProtocol Potl_ = TagProtocol.NONE;
        public TagProtocol Potl
        {
            get { return Potl_; }
            set { Potl_ = value; }
        }
        /// <summary>
        /// Start address, bank and block count are plain ints defaulting to 0, with no range check.
        /// </summary>
        private int StartAddr_ = 0;
        public int StartAddr
        {
            get { return StartAddr_; }
            set { StartAddr_ = value; }
        }
        private int OpBank_ = 0;
        public int OpBank
        {
            get { return OpBank_; }
            set { OpBank_ = value; }
        }


        private int UploadInterval_ = 0;
        public int UploadInterval
        {
            get { return UploadInterval_; }
            set { UploadInterval_ = value; }
        }

        private uint AccessPassword_ = 0;
        public uint AccessPassword
        {
            get { return AccessPassword_; }
            set { AccessPassword_ = value; }
        }

        private string UploadIp_ = null;
        public string UploadIp
        {
            get { return UploadIp_; }
            set { UploadIp_ = value; }
        }

        private TagOpType OpType_ = TagOpType.TagOp_None;

        public TagOpType OpType
        {
            get { return OpType_; }
            set { OpType_ = value; }
        }
        private LongTaskAction Action_ = LongTaskAction.LTA_Start_None;
        public LongTaskAction Action
        {
            get { return Action_; }
            set { Action_ = value; }
        }
        /// <summary>
        /// Defaults to 0x64, which is 100; no unit is applied here.
        /// </summary>
        private int InvInterval_ = 0x64;
        public int InvInterval
        {
            get { return InvInterval_; }
            set { InvInterval_ = value; }
        }
        /// <summary>
        /// The port defaults to 0 and accepts any int without a range check, just as UploadIp is
        /// kept as raw text.
        /// </summary>
        private int UploadPort_ = 0;
        public int UploadPort
        {
            get { return UploadPort_; }
            set { UploadPort_ = value; }
        }
        private int BlkCnt_ = 0;
        public int BlkCnt
        {
            get { return BlkCnt_; }
            set { BlkCnt_ = value; }
        }
        /// <summary>
        /// Null by default and stored by reference, so later edits to the caller's array change
        /// what this object carries; nothing here ties its length to BlkCnt.
        /// </summary>
        private byte[] Wdata_ = null;
        public byte[] Wdata
        {
            get { return Wdata_; }
            set { Wdata_ = value; }
        }
    }
}
