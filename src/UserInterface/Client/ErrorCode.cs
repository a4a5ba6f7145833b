namespace UserInterface.Client {
	/// <summary>
	/// Codes of the web API's answers (error.err_numb).
	/// </summary>
	public enum ErrorCode {
		OK = 1,
		SaveFacilityBackgroundErr = 10,
		TruViewNotEnabled = 11,
	}
}
