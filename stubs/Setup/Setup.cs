// Stand-in for the product's own installer (Setup\setup.exe): installs nothing and exits 0.
static class Setup
{
	static void Main()
	{
	}
}
