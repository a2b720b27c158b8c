namespace VideoDLL
{
	/// <summary>
	/// Message to the DVR; SendCommand only creates it
	/// </summary>
	class DVMessage
	{
	}
}
