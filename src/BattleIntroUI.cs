using UnityEngine;

//This manages our Coin Toss, but also used to hold the texts and particles for that screen.
public class BattleIntroUI : MonoBehaviour {

  public float DisplayTime;
  public CanvasGroup Fader;
  //Holds Battle Intro Particles as children, needs to be shutoff at start or else it shows up in non-battle areas.
  public GameObject Particles;
  bool Displaying;
  bool Fading;
  
  // Use this for initialization.
  void Start () {
  }

  //Show plays the battle music.
  public void Show()
  {
    Singleton<MusicManager>.Instance.PlayMusic( MusicManager.MusicType.Battle, true, 0f );
  }

  //CreateParticles activates particles
  public void CreateParticles()
  {
    Particles.SetActive( true );
  }

  // StartGame initiates our Coin Flip coin, and when complete continues to the next state.
  public void StartGame()
  {
    // With no Game instance, no coin toss runs and no round starts.
    if( Game.Instance )
    {
      Game.Instance.ShowCoinTossResult(delegate
      {
        // The round begins only after the coin toss result has finished showing. Onboarding is
        // told afterwards.
        Game.Instance.GameManager.BeginRound();
        Onboarding.OnboardingManager.Instance.SendEvent( "BeginRound" );
      });
    }
  }

  public void Disable()
  {
    gameObject.SetActive( false );
  }
  
  // Update is called once per frame.
  void Update () {
  }
}
