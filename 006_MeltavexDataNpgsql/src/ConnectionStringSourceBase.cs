namespace Meltavex.Data
{
	public abstract class ConnectionStringSourceBase : IConnectionStringSource
	{
		public abstract string GetConnectionString(bool local);

		protected abstract DbStatus GetDbStatus();

		protected abstract bool IsInRecovery();
	}
}
