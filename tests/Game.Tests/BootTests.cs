using System;
using System.IO;
using System.Text;
using BestHTTP;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class BootTests
{
	// Analytics.GetCommonProps: the stored "common_props" snapshot must not hide the current Google Play sign-in state.
	[Fact]
	public void CommonPropsTakeTheGooglePlayIdFromTheCurrentSignInNotTheStoredSnapshot()
	{
		Engine.PlayerPrefsPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
		Engine.Reset();
		PlayerPrefs.SetString("common_props", "{\"google_play_services_id\":\"stale\",\"google_play_services_alias\":\"old\",\"fame_level\":3}");

		var props = Analytics.GetCommonProps();

		Assert.Null(props["google_play_services_id"]);
		Assert.Null(props["google_play_services_alias"]);
		Assert.Equal(3L, props["fame_level"]);
	}

	// A config patch goes through GetConfig -> JSON -> LoadConfig; every field GetConfig exports must come back.
	[Fact]
	public void GlobalsConfigPatchOfUiTweenTimeIsApplied()
	{
		Engine.Reset();
		var globals = new GameObject("Globals").AddComponent<Globals>();
		globals.uiTweenTime = 0.25f;
		ConfigBase config = null;
		globals.GetConfig(ref config);
		var json = JObject.FromObject(config);
		json["uiTweenTime"] = 0.5f;

		globals.LoadConfig(json.ToObject(config.GetType()));

		Assert.Equal(0.5f, globals.uiTweenTime);
	}

	// After a re-login, pending raw-body requests get the new session key and keep all their other fields.
	[Fact]
	public void UpdateSessionKeyKeepsTheOtherFieldsOfARawBody()
	{
		Engine.Reset();
		var manager = new GameObject("HTTPRequestManager").AddComponent<HTTPRequestManager>();
		var request = new HTTPRequest(new Uri("http://127.0.0.1:9000/v1/player/configpatch"), HTTPMethods.Post, (req, resp) => { });
		request.RawData = Encoding.UTF8.GetBytes("{\"player\":\"p1\",\"sessionKey\":\"old\",\"patches\":{\"globals\":[\"[]\"]}}");
		manager.AddRequest(request, true);

		manager.UpdateSessionKey("new");

		var body = JObject.Parse(Encoding.UTF8.GetString(request.RawData));
		Assert.Equal("new", (string)body["sessionKey"]);
		Assert.Equal("p1", (string)body["player"]);
		Assert.Equal("[]", (string)body["patches"]["globals"][0]);
	}

	// A reference with no bundle and no GUID has nothing to load: it must not keep the loader from finishing.
	[Fact]
	public void OnDemandLoaderFinishesWithAnEmptyReference()
	{
		var empty = new OnDemandConfigResource();
		empty.Initialise("", "", "", "", "");
		var loader = new OnDemandReferenceLoader();
		loader.AddReference(empty);

		loader.Load(null);

		Assert.True(loader.Update());
		Assert.True(loader.HasLoaded);
	}
}
