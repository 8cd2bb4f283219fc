// Waits for PB1's CovenantSiegeCloseoutFixture (src/Traits/CovenantSiegeCloseoutFixture.cs), whose Info stands in
// CovenantSiegeBalanceProbe.cs: an empty class under its name until that file is in the build; then this file goes.
namespace ZenlaTec.Mods.Covenant.Traits { public class CovenantSiegeCloseoutFixture { } }
