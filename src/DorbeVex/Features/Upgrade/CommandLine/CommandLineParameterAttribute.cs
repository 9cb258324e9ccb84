using System;

namespace DorbeVex.Features.Upgrade.CommandLine
{
	/// <summary>
	/// Names the command line item (/Name:value) that a constructor parameter or property takes.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property)]
	public class CommandLineParameterAttribute : Attribute
	{
		public CommandLineParameterAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	/// <summary>
	/// The command line is malformed or names an unknown parameter.
	/// </summary>
	public class CommandLineException : Exception
	{
		public CommandLineException(string message, Exception inner = null) : base(message, inner)
		{
		}
	}
}
