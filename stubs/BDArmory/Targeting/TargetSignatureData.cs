// Stand-in for BDArmory's TargetSignatureData: one radar lock, on a vessel.
namespace BDArmory.Targeting
{
    public partial struct TargetSignatureData
    {
        public Vessel vessel;

        public TargetSignatureData(Vessel v)
        {
            vessel = v;
        }
    }
}
