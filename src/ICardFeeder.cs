/// <summary>
/// Something that can be fed to a card to level it up: a booster or another card.
/// </summary>
public interface ICardFeeder
{
	string FeederName { get; }

	Card.ECardElement FeederElement { get; }

	Card.ECardRarity FeederRarity { get; }
}

/// <summary>
/// A button in the upgrade list that shows a feeder.
/// </summary>
public interface ICardFeederButton
{
	ICardFeeder Feeder { get; }
}
