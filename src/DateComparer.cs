/*
 * Orders file system entries by LastWriteTime, oldest first, for Array.Sort. Anything that is not
 * a FileInfo, such as a directory entry, counts as DateTime.MinValue and sorts ahead of every
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;

namespace TallySync
{
	class DateComparer : IComparer
	{
		public int Compare(object info1,object info2)
		{
			FileInfo fi1 = info1 as FileInfo;
			FileInfo fi2 = info2 as FileInfo;

			DateTime fi1LastWriteTime = fi1 == null? DateTime.MinValue : fi1.LastWriteTime; 
			DateTime fi2LastWriteTime = fi2 == null? DateTime.MinValue : fi2.LastWriteTime;

			if ( fi1LastWriteTime > fi2LastWriteTime ) return 1; 
			if ( fi1LastWriteTime < fi2LastWriteTime ) return -1;

			return 0;
		}
	}
}
