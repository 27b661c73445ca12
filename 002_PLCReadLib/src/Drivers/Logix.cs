namespace PLCReadLib.Drivers
{
}
