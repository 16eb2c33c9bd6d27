using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace OblaRo.Windows.Data
{
	/// <summary>
	/// Specifies how to handle a method execution
	/// </summary>
	[DefaultValue(MethodBindingExecutionContext.Default)]
	public enum MethodBindingExecutionContext
	{
		/// <summary>
		/// Environment context.
		/// </summary>
		Default,

		/// <summary>
		/// Current context.
		/// </summary>
		Current,

		/// <summary>
		/// Execute on the scheduler of this binding.
		/// </summary>
		TaskScheduler
	}
}
