/*
 * Sinc5 rates, adding 512 and 1024 over Sinc3; SelectFilter writes each mapped DigitalFilter code.
 */
namespace Admx1001
{
    public enum Sinc5DataRate
    {
        Sixteen = 16,
        ThirtyTwo = 32,
        SixtyFour = 64,
        OneTwentyEight = 128,
        TwoFiftySix = 256,
        FiveHundredTwelve = 512,
        OneThousandTwentyFour = 1024
    };
}
