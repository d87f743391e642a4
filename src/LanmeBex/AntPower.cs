namespace LanmeBex
{
    /// <summary>
    /// Antenna power
    /// </summary>
    public struct AntPower
    {
        /// <summary>
        /// Antenna power structure specified by antenna id and power value
        /// </summary>
        /// <param name="aid">antenna id</param>
        /// <param name="rpwr">Reader power setting</param>
        /// <param name="wpwr">Write power setting</param>
        public AntPower(byte aid, ushort rpwr, ushort wpwr)
        {
            this.antid = aid;
            this.readpower = rpwr;
            this.writepower = wpwr;
        }

        private byte antid;
        /// <summary>
        /// Antenna ID
        /// </summary>
        public byte AntId
        {
            get { return this.antid; }
            set { this.antid = value; }
        }
        private ushort readpower;
        /// <summary>
        /// Power setting value for reading operation
        /// </summary>
        public ushort ReadPower
        {
            get { return this.readpower; }
            set { this.readpower = value; }
        }
        private ushort writepower;
        /// <summary>
        /// Power setting value for writing operation
        /// </summary>
        public ushort WritePower
        {
            get { return this.writepower; }
            set { this.writepower = value; }
        }
    }
}
