/*
 * A sample web class whose Hello method returns a fixed string.
 */
namespace Sample.Web
{
	public class Greeting
	{
		public string Hello()
		{
			return "Hello";
		}
	}
}
