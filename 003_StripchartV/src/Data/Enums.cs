namespace StripchartV.Data
{
    /// <summary>
    /// The source a pen reads from. OPC is value 0, so a new pen starts as an OPC pen.
    /// </summary>
    public enum enumDataType
    {
        OPC,
        Logix,
        Micro8xx,
        SLC500,
        PLC5,
        S7,
        ModbusTCP,
        ModbusRTU
    }

    /// <summary>
    /// How a plot tab shows its pens. Pen and Column are other names of Linear (the pen chart), and
    /// RunTime is another name of Pattern (the linear chart with the pattern plot below it).
    /// </summary>
    public enum enumPlotFormat
    {
        Linear,
        XY,
        Pattern,
        Pen = Linear,
        Column = Linear,
        RunTime = Pattern
    }
}
