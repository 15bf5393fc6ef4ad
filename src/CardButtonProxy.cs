/// <summary>
/// Hands the proxied Card back as this button's card feeder.
/// </summary>
public class CardButtonProxy : UIVisibilityProxy<Card>, ICardFeederButton
{
    public ICardFeeder Feeder {
        get {
            return Content;
        }
    }
}
