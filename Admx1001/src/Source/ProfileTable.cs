/*
 * Fixed 15-slot profile array together with the profile count that Sdp.PopulateProfileTable fills
 * from the board.
 */
namespace Admx1001.Source
{
    public class ProfileTable
    {
        public NumberOfProfiles ProfileNumber = NumberOfProfiles.Sixteen;
        public Profile[] Table;
        public ProfileTable()
        {
            Table = new Profile[15];
        }
    }
}
