namespace BelneVel.KRCModel.Persistence
{
	/// <summary>
	/// Speichert Objekte und liest sie wieder.
	/// </summary>
	public interface IPersistence
	{
		void Serialize(object sender, object o);
		object Deserialize(object sender, System.Type DataType);
	}
}
