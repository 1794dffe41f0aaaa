using System;
using System.Runtime.Remoting;

namespace TortaTec.Remoting
{
	/// <summary>
	/// A MarshalByRefObject that stays alive until it is disposed, when it is disconnected
	/// from remoting.
	/// </summary>
	public class DisposableByRefObject : MarshalByRefObject, IDisposable
	{
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public void Dispose()
		{
			RemotingServices.Disconnect(this);
		}
	}
}
