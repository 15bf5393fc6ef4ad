/*
 * Collects JSON patch documents for config resources from two sources, the game server and the
 * analytics API's remote resources, and applies them to live components. Update waits until both
 * ready flags are true, then calls ApplyConfigPatchesToLiveObjects once. That method pulls the
 * server patches, reads the analytics ones inside the server callback, sends ApplyConfigPatches to
 * each GameObject and finally posts the analytics patches back to the server. Components call
 * ApplyConfigPatches<T>, which looks up their merged patch list by resource id through GetPatch
 * and the lazily cached Patches merge, and records each patched component so it is not patched
 * twice.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BestHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class ConfigPatchManager : Singleton<ConfigPatchManager> {
    /// <summary>
    /// Request body for the patch upload; JsonConvert writes the public fields under their own
    /// names.
    /// </summary>
    public class ConfigPatchPayload {
        public string player;
        public string sessionKey;
        public Dictionary< string, List< string > > patches;
    }

    /// <summary>
    /// One-shot guard so Update applies patches to live objects only on the first frame both flags
    /// are true.
    /// </summary>
    private bool patchedLiveObjects;

    /// <summary>
    /// Both flags start false in Awake and nothing in this class sets them true; unless forced,
    /// ApplyConfigPatches&lt;T&gt; ignores calls until both are set.
    /// </summary>
    public bool ServerPatchesReady { get; set; }
    public bool SwrvePatchesReady { get; set; }

    /// <summary>
    /// Merged result of both sources; reset to null whenever either source is reloaded so Patches
    /// rebuilds it.
    /// </summary>
    private Dictionary< string, List< string > > CachedPatches;
    public Dictionary< string, string > Tests { get; set; }

	/// <summary>
	/// Returns null for a null id or an id with no patches; otherwise joins that id's patch strings
	/// into one JSON array, e.g. stored patches A and B give "[A,B]", ready for
	/// PatchDocument.Parse.
	/// </summary>
	public string GetPatch( string id ) {
		if( null == id ) {
			return null;
		}
		
		string json = null;

		Dictionary< string, List< string > > Patches = this.Patches;
		if( Patches.ContainsKey( id ) ) {
			// Build string
			json = "[" + string.Join( ",", Patches[ id ].ToArray() ) + "]";
		}

		return json;
	}

	/// <summary>
	/// Server entries go in first; for an id present in both sources the analytics patches are
	/// appended after the server ones, so they are applied later in the array.
	/// </summary>
	private Dictionary< string, List< string > > Patches {
		get {
			if( null != this.CachedPatches ) {
				return this.CachedPatches;
			}

			CachedPatches = new Dictionary<string, List<string>>( awsPatches );
			foreach( string key in swrvePatches.Keys ) {
				if( CachedPatches.ContainsKey( key ) ) {
					CachedPatches[ key ].AddRange( swrvePatches[ key ] );
				} else {
					CachedPatches[ key ] = new List<string>( swrvePatches[ key ] );
				}
			}

			return CachedPatches;
		}
	}
	
	
	public Dictionary< string, List< string > > SwrvePatches {
		get { return this.swrvePatches; }
	}
	

    /// <summary>
    /// Tests stays null until the analytics resources are read.
    /// </summary>
    protected override void Awake() {
        base.Awake();

        ServerPatchesReady = false;
        SwrvePatchesReady = false;

        Tests = null;
    }
    
    private void Update() {
        if( ServerPatchesReady && SwrvePatchesReady && patchedLiveObjects == false ) {
            ApplyConfigPatchesToLiveObjects();
            patchedLiveObjects = true;
        }

        // Remove nulls
        for (int i = patchedObjects.Count - 1; i >= 0; i--) {
            // Destroyed components compare equal to null in Unity, so this drops them; walking
            // backwards keeps the remaining indexes valid while removing.
            if (patchedObjects[i] == null) {
                patchedObjects.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Nothing is sent when there are no analytics patches; the server response is only logged.
    /// </summary>
    private void SendSwrvePatchesToServer() {
        if( 0 < SwrvePatches.Count ) {
            APPDebug.Log( APPDebug.Category.Network, "Sending " + SwrvePatches.Count + " config patches to the server" );

            ConfigPatchPayload p = new ConfigPatchPayload();
            p.player = Session.Instance.PlayerId;
            p.sessionKey = Session.Instance.SessionKey;
            p.patches = this.SwrvePatches;
            
            HTTPRequest request = new HTTPRequest( new Uri( Session.Instance.GetUri( "v1/player/configpatch" ) ), HTTPMethods.Post,
                ( req, resp ) =>
            {
                APPDebug.Log( APPDebug.Category.Network, "config patch response:" );
                APPDebug.Log( resp.DataAsText );
            } );
            
            request.RawData = System.Text.Encoding.UTF8.GetBytes( JsonConvert.SerializeObject(p) );
            request.AddHeader( "Content-Type", "application/json" );
            
            APPDebug.Log( JsonConvert.SerializeObject(p) );
            
            HTTPRequestManager.Instance.AddRequest( request, true );
        }
    }

    private Dictionary< string, List< string > > awsPatches = new Dictionary<string, List<string>>();
    private Dictionary< string, List< string > > swrvePatches = new Dictionary<string, List<string>>();

    /// <summary>
    /// Rebuilds the server dictionary from scratch for the current Session.version. The response is
    /// read as an object mapping resource id to an array of patches, each stored as its JSON text.
    /// on_pulled runs inside the response callback, after the cache is cleared.
    /// </summary>
    public void PullServerPatches(Action on_pulled) {
        HTTPRequest request = new HTTPRequest( new Uri( Session.Instance.GetUri( "v1/config/patch" + string.Format("?version={0}",Session.version) ) ), HTTPMethods.Get,
            ( req, resp ) =>
        {
            APPDebug.Log( APPDebug.Category.Config, resp.DataAsText );

                    awsPatches = new Dictionary<string, List<string>>();

                    Dictionary< string, object > d = JsonConvert.DeserializeObject< Dictionary< string, object > >( resp.DataAsText );
                    foreach( string id in d.Keys ) {
                        APPDebug.Log( APPDebug.Category.Config, id );
                        if( false == awsPatches.ContainsKey( id ) ) {
                            awsPatches[ id ] = new List< string >();
                        }
                        
                        JArray patches = d[ id ] as JArray;
                        foreach( JToken patch in patches ) {
                            APPDebug.Log( APPDebug.Category.Config, patch.ToString() );
                            awsPatches[ id ].Add( patch.ToString() );
                        }
                    }

                    CachedPatches = null;
                    on_pulled();
        } );
        HTTPRequestManager.Instance.AddRequest( request, true );
    }

    /// <summary>
    /// When the API is absent nothing changes, so the earlier dictionaries and Tests stay as they
    /// were.
    /// </summary>
    private void PullSwrvePatches() {
        if( null != KongregateAPI.GetAPI() ) {
            swrvePatches = new Dictionary<string, List<string>>();
            this.CachedPatches = null;
            Tests = new Dictionary<string, string>();

            string serializedResources = KongregateAPI.GetAPI().Analytics.GetResourceNames();
            if( null != serializedResources && string.Empty != serializedResources ) {
                List< string > deserializedResources = JsonConvert.DeserializeObject< List< string > >( serializedResources );
                foreach( string resource in deserializedResources ) {
                    // Resources with ab_test in their name only record a test name to variant
                    // pair; "null" and "0" are the defaults for missing keys, and the first
                    // variant seen for a test is kept.
                    if( resource.Contains( "ab_test" ) ) {
                        string test = KongregateAPI.GetAPI().Analytics.GetResourceAsString( resource, "test_name", "null" );
                        if( test != "null" ) {
                            string variant = KongregateAPI.GetAPI().Analytics.GetResourceAsString( resource, "variant", "0" );
                            if( false == Tests.ContainsKey( test ) ) {
                                Tests[ test ] = variant;
                            }
                        }
                    } else {
                        // Checks the keys patch and patch1 through patch10, eleven in all; "{}"
                        // marks an absent key. E.g. a resource with patch and patch2 gets a
                        // two-entry list in that order.
                        for( int patchNum = 0 ; patchNum <= 10 ; ++patchNum) {
                            string patchKey = ( patchNum == 0 ) ? "patch" : ( "patch" + patchNum.ToString() );
                            string patch = KongregateAPI.GetAPI().Analytics.GetResourceAsString( resource, patchKey, "{}" );
                            if( "{}" != patch ) {
                                APPDebug.Log( APPDebug.Category.Config, string.Format( "Found patch for resource {0}: {1}", resource, patch ) );
                                if( false == swrvePatches.ContainsKey( resource ) ) {
                                    swrvePatches[ resource ] = new List<string>();
                                }
                                swrvePatches[ resource ].Add( patch );
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The analytics read happens only after the server pull completes, so the cache is rebuilt
    /// from both sources before components are messaged.
    /// </summary>
    private void ApplyConfigPatchesToLiveObjects() {

        PullServerPatches(delegate () {
            // Now get the patches from our "other" source (Swrve)
            PullSwrvePatches();
        
        // Once we've gotten all the patches, we need to find all the MonoBehaviours
        // and call the ApplyConfigPatches() function
        MonoBehaviour[] monoBehaviours = FindObjectsOfType<MonoBehaviour>();

        List<GameObject> objs = new List<GameObject>();
        foreach( MonoBehaviour mb in monoBehaviours ) {
            // Only apply once per GameObject in case some custom component uses a MonoBehaviour and its
            // ApplyConfigPatches function
            if( false == objs.Contains( mb.gameObject ) ) {
                // SendMessage on a GameObject reaches every component on it, so one message per
                // GameObject is enough.
                objs.Add( mb.gameObject );
                    mb.SendMessage( "ApplyConfigPatches", SendMessageOptions.DontRequireReceiver );
                }
            }

            // The upload runs after components are notified and carries the analytics patches just
            // read.
            SendSwrvePatchesToServer();
        } );
    }

    /// <summary>
    /// Round-trips the resource's config through JSON: serializes it, applies the merged patch
    /// array, deserializes it as T and hands it back through LoadConfig.
    /// </summary>
    public void ApplyConfigPatches<T>( IConfigResource r, bool force = false ) where T: ConfigBase {
        if( false == force ) {
            if( false == SwrvePatchesReady || false == ServerPatchesReady ) {
                return;
            }
        }

        // We don't want to patch the same resource twice
        if( true == patchedObjects.Contains<MonoBehaviour>(r as MonoBehaviour) ) {
            return;
        }

        // With no patch the resource is not recorded, so a later call can still patch it.
        string patch = GetPatch( r.Id );
        if( null != patch ) {
            ConfigBase config = null;
            r.GetConfig( ref config );
            string json = JsonConvert.SerializeObject( config );

            // Create a json.net patch
            JToken resourceConfig = JToken.Parse( json );
            PatchDocument pd = PatchDocument.Parse( patch );
            pd.ApplyTo( resourceConfig );

            // Deserialize the config into the original config type and tell the resource
            // to change its configuration
            APPDebug.Log( APPDebug.Category.Config, "Applying patch: " + r.ToString() ); 
            APPDebug.Log( APPDebug.Category.Config, resourceConfig );
            config = JsonConvert.DeserializeObject<T>( resourceConfig.ToString() );
            r.LoadConfig( config );
            patchedObjects.Add( r as MonoBehaviour );
        }
    }

    /// <summary>
    /// Components already patched; checked before patching and pruned of destroyed entries in
    /// Update.
    /// </summary>
    private List<MonoBehaviour> patchedObjects = new List<MonoBehaviour>();
}
