using Xunit;
public class SmokeTests { [Fact] public void Runs() { Assert.False(utilities.Utils.IsReleaseBuild()); } }
