namespace IntegratedReader.Params
{
    /// <summary>
    /// Reader configuration items (READERCOF), sent as the enum cast to byte.
    /// Same values as ModuleSaveParams.Param_ReaderConf.
    /// </summary>
    public enum Param_ReaderConf
    {
        Antenna_Identifier = 0x00,
        Transmit_Mode = 0x01,
        Maximum_EPC_Length = 0x02,
        GPIO_Antenna_Switch = 0x03,
        Check_Antenna_Connection = 0x04,
        Record_highest_RSSI = 0x06,
        TagData_Identifier = 0x08,
    }

    /// <summary>
    /// Gen2 protocol items (PROTOCOL), sent as the enum cast to byte.
    /// Same values as ModuleSaveParams.Param_Protocol.
    /// </summary>
    public enum Param_Protocol
    {
        Gen2_Session = 0x00,
        Gen2_Target = 0x01,
        Gen2_M = 0x02,
        Gen2_Q = 0x12,
    }

    /// <summary>
    /// Work mode (WORKMODE); on the wire Active = A5A55A5A, Trigger = 5A5AA5A5, Passivity = 00000000.
    /// </summary>
    public enum Param_WorkMode
    {
        Active,
        Trigger,
        Passivity,
    }

    /// <summary>
    /// Setting mode (SETTINGMODE); the wire byte is the enum value (1 = setting, 0 = work).
    /// </summary>
    public enum Param_ConfigMode
    {
        WorkMode = 0x00,
        SettingMode = 0x01,
    }
}
