/*
 * Empty trait info whose only job is to attach CovenantDeapAudit.
 */
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
    public class CovenantDeapAuditInfo : TraitInfo<CovenantDeapAudit> { }
}
