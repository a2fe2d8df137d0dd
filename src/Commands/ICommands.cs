namespace BelneVel.KRCModel.Commands
{
	/// <summary>
	/// Die Befehle des Bedienprogramms; der Aufrufer übergibt sie dem Modell.
	/// </summary>
	public interface ICommands
	{
	}
}
