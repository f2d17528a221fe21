/*
 * Task kinds; RunAwg and None take explicit values 11 and 16, leaving gaps.
 */
namespace Admx1001
{
    public enum TaskType
    {
        Idle,
        LoadProfile,
        SaveProfile,
        CalibrateSignal,
        GenerateSignal,
        RunAwg = 11,
        None = 16
    };
}
