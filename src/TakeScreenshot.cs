using UnityEngine;
using System.IO;

public class TakeScreenshot : MonoBehaviour {

	public string folder = "ScreenshotFolder";
	public int frameRate = 30;
	
	void Start () {
		// Fixes game time to one step per captured frame, so at 30 each shot advances time by one
		// thirtieth of a second, however slowly frames render.
		Time.captureFramerate = frameRate;
		Directory.CreateDirectory(folder);
	}
	
	void LateUpdate () {		
		// Frame 7 gives "0007 shot.png"; numbers beyond four digits simply grow longer.
		string name = string.Format("{0}/{1:D04} shot.png", folder, Time.frameCount );
		Application.CaptureScreenshot(name);
	}
}
