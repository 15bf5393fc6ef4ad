using Xunit;

public class EngineTests
{
	[Fact]
	public void Placeholder() { }
}
