/*
 * Typed list of Hive objects over an ArrayList: Add appends, the indexer casts each entry back to
 * Hive, and Count reports the size.
 */
using System.Collections;

namespace RegCompact
{
	public class HiveCollection
	{
		private ArrayList List;

		public HiveCollection()
		{
			List = new ArrayList(16);
		}

		public void Add(Hive newHive)
		{
			List.Add(newHive);
		}

		public Hive this[int index]
		{
			get
			{
				return (Hive)(List[index]);
			}
		}

		public int Count
		{
			get
			{
				return List.Count;
			}
		}
	}
}
