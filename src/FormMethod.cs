namespace Atom.Web
{
	/// <summary>
	/// Represents the method type used when presenting the form.
	/// </summary>
	public enum FormMethod
	{
		/// <summary>
		/// Gets data from the specified address in the query as name-value pairs in the querystring.
		/// </summary>
		Get,
		/// <summary>
		/// Posts data to the second portion of the specified address in the action attribute.
		/// </summary>
		Post
	}
}
