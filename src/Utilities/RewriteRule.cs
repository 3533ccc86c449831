/*
 * Holds one rewrite pair of strings, LookFor and RedirectTo, set by the constructor and changeable
 * through the properties; it does no matching itself.
 */
using System;

namespace Library.Core.Utilities
{
	public class RewriteRule
	{
		private String _LookFor="", _RedirectTo="";

		public RewriteRule(String lookfor, String redirectto)
		{
			_LookFor = lookfor;
			_RedirectTo = redirectto;
		}

		public String LookFor
		{
			get
			{
				return _LookFor;
			}
			set
			{
				_LookFor = value;
			}
		}


		public String RedirectTo
		{
			get
			{
				return _RedirectTo;
			}
			set
			{
				_RedirectTo = value;
			}
		}
	}
}
