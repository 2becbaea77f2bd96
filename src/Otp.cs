namespace OtpAsm
{
	// Owner type of the page's routed commands
	public class Otp
	{
	}
}
