namespace ZenbeTro.Helpers
{
    /// <summary>
    /// GATT descriptor UUIDs (16-bit).
    /// </summary>
    public enum GattNativeDescriptorUuid : ushort
    {
        /// <summary>
        /// Identifies the characteristic extended properties descriptor type and value size of the
        /// extended properties descriptor value.
        /// </summary>
        CharacteristicExtendedProperties = 0x2900,
        /// <summary>
        /// Identifies the characteristic user description descriptor type, value size, and default
        /// UTF-8 encoded string of the characteristic user description descriptor value.
        /// </summary>
        CharacteristicUserDescription = 0x2901,
        /// <summary>
        /// Identifies the client configuration descriptor type, value size, and default value of the
        /// client configuration descriptor value.
        /// </summary>
        ClientCharacteristicConfiguration = 0x2902,
        /// <summary>
        /// Identifies the server configuration descriptor type, value size, and default value of the
        /// server configuration descriptor value.
        /// </summary>
        ServerCharacteristicConfiguration = 0x2903,
        /// <summary>
        /// Identifies the characteristic presentation format descriptor type, value size, and default
        /// value of the characteristic presentation format descriptor value.
        /// </summary>
        CharacteristicPresentationFormat = 0x2904,
        /// <summary>
        /// Identifies the characteristic aggregate format descriptor type, value size, and default
        /// value of the characteristic aggregate format descriptor value.
        /// </summary>
        CharacteristicAggregateFormat = 0x2905,
        /// <summary>
        /// Identifies the valid range descriptor type, value size, and default value of the valid
        /// range descriptor value.
        /// </summary>
        ValidRange = 0x2906,
        /// <summary>
        /// Identifies the external report reference descriptor type and value size of the external
        /// report reference descriptor value.
        /// </summary>
        ExternalReportReference = 0x2907,
        /// <summary>
        /// Identifies the report reference descriptor type and value size of the report reference
        /// descriptor value.
        /// </summary>
        ReportReference = 0x2908,
    }
}
