namespace Meltavex.Data.Npgsql
{
	internal interface IConnectionStringHelper
	{
		bool IsHostLocalMachine(string host);
	}
}
