// Stand-in for Windows' Task Scheduler (the TaskScheduler package needs the Windows service).
// It has only the Microsoft.Win32.TaskScheduler members that the upgrade steps 6.3 and 6.4 call,
// and keeps each registered task as an XML file in the folder TaskScheduler under the temp folder.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Microsoft.Win32.TaskScheduler
{
	public enum TaskCreation
	{
		Create = 2,
		Update = 4,
		CreateOrUpdate = 6
	}

	public enum TaskLogonType
	{
		None,
		Password,
		S4U,
		InteractiveToken,
		Group,
		ServiceAccount,
		InteractiveTokenOrPassword
	}

	public enum TaskRunLevel
	{
		LUA,
		Highest
	}

	public class TaskService : IDisposable
	{
		public TaskFolder RootFolder { get; } = new TaskFolder();

		public Task GetTask(string taskPath)
		{
			return RootFolder.AllTasks.FirstOrDefault(t => t.Name == taskPath);
		}

		/// <summary>
		/// Dispose does nothing in this stub; the real TaskService releases its connection to the
		/// Task Scheduler service.
		/// </summary>
		public void Dispose()
		{
		}
	}

	public class TaskFolder
	{
		private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(TaskDefinition));

		/// <summary>
		/// The folder that holds the tasks: TaskScheduler under the temp folder.
		/// </summary>
		public static string StoreFolder => Path.Combine(Path.GetTempPath(), "TaskScheduler");

		public IEnumerable<Task> AllTasks
		{
			get
			{
				if (!Directory.Exists(StoreFolder))
					return new Task[0];
				return Directory.GetFiles(StoreFolder, "*.xml").OrderBy(f => f).Select(f => new Task(Path.GetFileNameWithoutExtension(f), Load(f))).ToList();
			}
		}

		public void DeleteTask(string name, bool exceptionOnNotExists = true)
		{
			string file = FileOf(name);
			if (!File.Exists(file))
			{
				if (exceptionOnNotExists)
					throw new FileNotFoundException("No such task", name);
				return;
			}
			File.Delete(file);
		}

		/// <summary>
		/// This stub ignores createType, password and sddl and always overwrites the task's file,
		/// so TaskCreation.Create on an existing name replaces it, whereas Task Scheduler refuses
		/// Create for a task that already exists.
		/// </summary>
		public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId, string password = null, TaskLogonType logonType = TaskLogonType.S4U, string sddl = null)
		{
			if (!string.IsNullOrEmpty(userId))
				definition.Principal.UserId = userId;
			definition.Principal.LogonType = logonType;
			Directory.CreateDirectory(StoreFolder);
			using (var stream = File.Create(FileOf(path)))
				Serializer.Serialize(stream, definition);
			return new Task(path, definition);
		}

		private static TaskDefinition Load(string file)
		{
			using (var stream = File.OpenRead(file))
				return (TaskDefinition)Serializer.Deserialize(stream);
		}

		private static string FileOf(string name)
		{
			return Path.Combine(StoreFolder, name + ".xml");
		}
	}

	public class Task
	{
		public Task(string name, TaskDefinition definition)
		{
			Name = name;
			Definition = definition;
		}

		public string Name { get; }

		public TaskDefinition Definition { get; }
	}

	public class TaskDefinition
	{
		public ActionCollection Actions { get; set; } = new ActionCollection();

		public TaskPrincipal Principal { get; set; } = new TaskPrincipal();

		public TaskRegistrationInfo RegistrationInfo { get; set; } = new TaskRegistrationInfo();
	}

	public class ActionCollection : Collection<Action>
	{
	}

	[XmlInclude(typeof(ExecAction))]
	public abstract class Action
	{
	}

	public class ExecAction : Action
	{
		public ExecAction()
		{
		}

		public ExecAction(string path, string arguments = null, string workingDirectory = null)
		{
			Path = path;
			Arguments = arguments;
			WorkingDirectory = workingDirectory;
		}

		public string Path { get; set; }

		public string Arguments { get; set; }

		public string WorkingDirectory { get; set; }
	}

	public class TaskPrincipal
	{
		public string UserId { get; set; }

		public TaskLogonType LogonType { get; set; }

		public TaskRunLevel RunLevel { get; set; }
	}

	public class TaskRegistrationInfo
	{
		public string Author { get; set; }
	}
}
