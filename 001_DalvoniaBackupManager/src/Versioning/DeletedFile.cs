using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Dalvonia.Versioning
{
	public class DeletedFile
	{
		public DeletedFile(string s1, string s2, long n3, long n4, string s5, long n6, long n7, long n8)
		{
			throw new NotImplementedException("Versioning records, deletions and renames");
		}
	}
}
