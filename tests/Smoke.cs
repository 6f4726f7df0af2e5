namespace Torbelio.Tests;
public class Smoke { [Fact] public void Builds() => Assert.NotNull(typeof(Torbelio.Structure.StructureModel)); }
