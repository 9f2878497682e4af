/*
 * Holds two TreeListSortDirection settings: NameSorting starts at the enum's default value and
 * DateSorting at Descending.
 */
using Prirorio.Controls;

namespace Prirorio.ViewModels
{
	public class SortingSettings
	{
		public TreeListSortDirection NameSorting
		{
			get;
			set;
		}

		public TreeListSortDirection DateSorting
		{
			get;
			set;
		} = TreeListSortDirection.Descending;
	}
}
