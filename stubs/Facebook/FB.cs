// Stand-in for the Facebook SDK's FB: it starts, and nobody is logged in.
using System;

public static class FB
{
	public static void Init(Action onInitComplete)
	{
		if (onInitComplete != null)
			onInitComplete();
	}
}
