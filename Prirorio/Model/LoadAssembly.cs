/*
 * Setting Assembly stores the path and immediately loads the assembly with Assembly.LoadFrom.
 * GetLoadedAssembly returns null until a path has been set. A load failure is thrown from the
 * setter after the path has already been stored.
 */
using System.Reflection;

namespace Prirorio.Model
{
	public class LoadAssembly
	{
		private string _assemblyPath;
		private Assembly _asm;

		public string Assembly
		{
			get { return _assemblyPath; }
			set
			{
				_assemblyPath = value;
				LoadAssemblyDll(value);
			}
		}

		private void LoadAssemblyDll(string value)
		{
			_asm = System.Reflection.Assembly.LoadFrom(value);
		}

		public Assembly GetLoadedAssembly()
		{
			return _asm;
		}

	}
}
