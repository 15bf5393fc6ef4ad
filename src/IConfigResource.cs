/// <summary>
/// A component whose settings are kept as config: it has a config id, writes its settings to a
/// ConfigBase record and reads them back from one (ConfigResourceManager, ConfigPatchManager).
/// </summary>
public interface IConfigResource
{
	string Id { get; }

	void GetConfig( ref ConfigBase o );

	void LoadConfig( object o );

	void ResetId();
}
