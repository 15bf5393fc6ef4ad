public delegate void GenericEventHandler();

/// <summary>
/// Data that tells listeners when it has been edited.
/// </summary>
public interface IDataChanged
{
	event GenericEventHandler OnDataChanged;

	void DataChanged();
}
