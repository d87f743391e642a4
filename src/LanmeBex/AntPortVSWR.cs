namespace LanmeBex
{
    /// <summary>
    /// Antenna VSWR
    /// </summary>
    public struct AntPortVSWR
    {
        private AntPortVSWR(byte aid, float vswr)
        {
            this.antid_ = aid;
            this.vswr_ = vswr;
        }
        internal byte antid_;
        /// <summary>
        /// Antenna ID
        /// </summary>
        public byte AntId { get { return this.antid_; } }
        internal float vswr_;
        /// <summary>
        /// VSWR value
        /// </summary>
        public float VSWR { get { return this.vswr_; } }
    }
}
