namespace Atom.Web
{
	/// <summary>
	/// Represents the encoding type of the form.
	/// </summary>
	public enum FormEncodingType
	{
		/// <summary>
		/// "application/x-www-form-urlencoded", also known as content encoding.
		/// </summary>
		Application,
		/// <summary>
		/// "multipart/form-data", also used for file uploading.
		/// </summary>
		Multipart
	}
}
