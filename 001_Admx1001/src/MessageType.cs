namespace Admx1001
{
    public enum MessageType
    {
        BoardStatus,
        SourceCommand,
        AcquisitionCommand,
        Error,
        Status
    }
}
