namespace Daltatix.Crypto.Utils
{
	/// <summary>
	/// Represents the  BaseColors
	/// </summary>
	public enum BaseColor 
	{ 
		/// <summary>
		/// Values count from 0 in declaration order, so reordering changes any stored or cast
		/// value.
		/// </summary>
		Black, Red, White, Green, Blue, Yelow, Magenta, Cyan, 
		DarkBlue, DarkGreen, DarkCyan, DarkRed, DarkMagenta, DarkYellow, DarkGray, LightGray}
}
