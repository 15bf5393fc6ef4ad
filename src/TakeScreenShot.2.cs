/*
 * Renders the attached Camera into an off-screen texture of resWidth by resHeight, encodes it as
 * PNG and writes it two folders above Application.dataPath under a timestamped name. TakeShot does
 * this at once from the inspector, while LateUpdate does it whenever takeHiResShot is set. The
 * flag is cleared after each shot.
 */
using System;
using AdvancedInspector;
using UnityEngine;

    [AdvancedInspector]
    public class TakeScreenShot : MonoBehaviour
    {
       private bool takeHiResShot = false;

		[Inspect]
        public int resWidth = 2048;
        [Inspect]
        public int resHeight = 1536;
		
		public static string ScreenShotName(int width, int height)
		{
	       // With the defaults the name is screen_2048x1536_ followed by the time in
	       // yyyy-MM-dd_HH-mm-ss form. Two shots in the same second share a name, and
	       // WriteAllBytes overwrites the first.
	       return string.Format("{0}/../../screen_{1}x{2}_{3}.png", 
	                            Application.dataPath, 
	                            width, height, 
	                            System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
		}

		[Inspect]
        public void TakeShot()
        {
        	DoTakeShot();
        }

	    void LateUpdate()
	    {
	        if (takeHiResShot) 
			{
				DoTakeShot();
	        }
	    }
		
		void DoTakeShot()
		{
	        // The third argument asks for a 24-bit depth buffer so the camera can depth-test while
	        // rendering off-screen.
	        RenderTexture rt = new RenderTexture(resWidth, resHeight, 24);
	        GetComponent<Camera>().targetTexture = rt;
	        // RGB24 without mipmaps, so the saved PNG has no alpha channel.
	        Texture2D screenShot = new Texture2D(resWidth, resHeight, TextureFormat.RGB24, false);
	        GetComponent<Camera>().Render();
	        // ReadPixels copies from whichever RenderTexture is active, so rt must be made active
	        // before the read.
	        RenderTexture.active = rt;
	        screenShot.ReadPixels(new Rect(0, 0, resWidth, resHeight), 0, 0);
	        // Clearing both settings sends the camera back to the screen before the texture is
	        // destroyed.
	        GetComponent<Camera>().targetTexture = null;
	        RenderTexture.active = null;
	        Destroy(rt);
	        byte[] bytes = screenShot.EncodeToPNG();
	        string filename = ScreenShotName(resWidth, resHeight);
	        System.IO.File.WriteAllBytes(filename, bytes);
	        APPDebug.Log(string.Format("Took screenshot to: {0}", filename));
	        takeHiResShot = false;

		}

    }
