using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;

namespace DorbeVex.Features.Upgrade.CommandLine
{
	/// <summary>
	/// Builds T through its constructor whose parameters carry CommandLineParameterAttribute, from
	/// /Name:value items. Names ignore case; a value may be quoted and hold spaces; a parameter
	/// that is not given is passed as null.
	/// </summary>
	public class CommandLineParser<T>
	{
		public T Parse(string arguments)
		{
			ConstructorInfo constructor = typeof(T).GetConstructors().First(c => c.GetParameters().Length > 0 && c.GetParameters().All(p => p.GetCustomAttribute<CommandLineParameterAttribute>() != null));
			ParameterInfo[] parameters = constructor.GetParameters();
			var values = new object[parameters.Length];
			foreach (string item in Split(arguments ?? string.Empty))
			{
				int colon = item.IndexOf(':');
				if ((item[0] != '/' && item[0] != '-') || colon < 2)
					throw new CommandLineException(string.Format("Malformed command line item: {0}", item));
				string name = item.Substring(1, colon - 1);
				int index = Array.FindIndex(parameters, p => string.Equals(p.GetCustomAttribute<CommandLineParameterAttribute>().Name, name, StringComparison.OrdinalIgnoreCase));
				if (index < 0)
					throw new CommandLineException(string.Format("Unknown command line parameter: {0}", name));
				values[index] = item.Substring(colon + 1);
			}
			try
			{
				return (T)constructor.Invoke(values);
			}
			catch (TargetInvocationException ex) when (ex.InnerException is ArgumentException)
			{
				throw ex.InnerException;
			}
			catch (TargetInvocationException ex)
			{
				throw new CommandLineException(ex.InnerException.Message, ex.InnerException);
			}
		}

		/// <summary>
		/// Splits at white space outside double quotes, and drops the quotes.
		/// </summary>
		private static IEnumerable<string> Split(string arguments)
		{
			var current = new StringBuilder();
			bool quoted = false;
			foreach (char c in arguments)
			{
				if (c == '"')
				{
					quoted = !quoted;
				}
				else if (char.IsWhiteSpace(c) && !quoted)
				{
					if (current.Length > 0)
						yield return current.ToString();
					current.Clear();
				}
				else
				{
					current.Append(c);
				}
			}
			if (quoted)
				throw new CommandLineException("Unbalanced quotes in the command line");
			if (current.Length > 0)
				yield return current.ToString();
		}

		/// <summary>
		/// Lists each attributed property with its description.
		/// </summary>
		public string Usage()
		{
			var text = new StringBuilder("Usage:");
			foreach (PropertyInfo property in typeof(T).GetProperties())
			{
				var parameter = property.GetCustomAttribute<CommandLineParameterAttribute>();
				if (parameter == null)
					continue;
				string description = property.GetCustomAttribute<DescriptionAttribute>()?.Description;
				text.AppendFormat(" /{0}:<value>", parameter.Name);
				text.Append(string.IsNullOrEmpty(description) ? string.Empty : " (" + description + ")");
			}
			return text.ToString();
		}
	}
}
