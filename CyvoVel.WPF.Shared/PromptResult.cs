/*
 * Holds a prompt's outcome, OK or Cancel, and the text entered.
 */
namespace CyvoVel.WPF
{
	public class PromptResult
	{
		public PromptResultType Result { get; set; }
		public string Value { get; set; }
	}
}
