/*
 * Data-only class of public fields with no methods or checks; each field starts at zero or null.
 */
using System.Windows.Forms;

namespace TrayDock
{
    public class MemberInfo { public int Uid; public string Mid; public string Code; public long Exp; public int Invited; public string InviterCode; public string NextTier; public int NextNeed; public int NextRemain; public int NextDays; public int BonusDays; public int YearCap; public long ServerNow; }
}
