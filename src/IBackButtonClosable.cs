/// <summary>
/// A panel that the back button closes (ButtonInputManager.AddUIToClose).
/// </summary>
public interface IBackButtonClosable
{
	void Close();
}
