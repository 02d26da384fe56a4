namespace CyneNex.Sources
{
	/// <summary>
	/// Members have implicit values starting at zero, so reordering them changes their underlying
	/// integers.
	/// </summary>
	public enum AppUpdateResult
	{
		ConnectionError,
		MailformedResponse,
		Available,
		Actual,
		ErrorWhileUpdating,
		WrongUUID
	}

	/// <summary>
	/// Информация о статусе загрузки файлов
	/// </summary>
	public enum DownloadingStatus
	{
		Completed,
		Canceled,
		Error
	}
}

namespace CyneNex.Sources.Minecraft
{
	/// <summary>
	/// Модель информации об устаревших файлах
	/// </summary>
	public struct OutdatedFile
	{
		//Путь к файлу
		public string Path;

		//Адрес для обновления
		public string Url;

		//Размер обновляемого файла, необходима только для индиктора
		public int Size;
	}
}
