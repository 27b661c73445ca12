namespace Modbus
{
    /// <summary>
    /// Defines the Modbus register type: Holding, Input, Coil, or Discrete.
    /// </summary>
    public enum enumModbusType
    {
        HoldingRegister,
        InputRegister,
        Coil,
        DiscreteInput
    }

    /// <summary>
    /// Data format used for interpreting register values.
    /// </summary>
    public enum enumModFormat
    {
        /// <summary>
        /// Decimal is the first member, so an unset format field defaults to it.
        /// </summary>
        Decimal,
        Float,
        Int32
    }

    /// <summary>
    /// Byte/Word swapping mode for Modbus data.
    /// </summary>
    public enum enumModSwap
    {
        /// <summary>
        /// None is value 0 and therefore the default when no swap mode is set.
        /// </summary>
        None,
        ByteWord,
        Byte,
        Word
    }
}
