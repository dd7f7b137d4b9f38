// Stand-in for the host program's forms API: application, document, plug-in base with its licence check, a status form without a window; the host's exceptions.
using System;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Forms.Desktop;
using Autodesk.Map.IM.Services;
using Autodesk.Map.IM.SpatialService;

namespace Autodesk.Map.IM.Forms
{
	public class Application
	{
		public ServiceRegistry Services { get; } = new ServiceRegistry { { typeof(ISpatialService), new TopologySuiteSpatialService() } };

		public static void MessageBox(string text)
		{
			// Prints to the console instead of showing a dialog box as the host does.
			Console.WriteLine(text);
		}
	}

	public class Document
	{
		public Application ApplicationObject { get; set; }

		public TBConnection Connection { get; set; }
	}

	public abstract class DocumentPlugIn
	{
		public Document Document { get; set; }

		public virtual void OnLoad(object sender, EventArgs e)
		{
		}

		public virtual void OnUnload(object sender, EventArgs e)
		{
		}

		// The host's licence check: no licence server stands in here, so it always refuses.
		public virtual bool LicenseAvailable()
		{
			return false;
		}
	}
}

namespace Autodesk.Map.IM.Forms.Desktop
{
	public enum ProgressBarType
	{
		mbmpbtFraction
	}

	public interface IStatusDisplay
	{
		int Value { get; set; }
	}

	public class BackgroundJob<T>
	{
		public BackgroundJob(Action<IStatusDisplay, object[]> method)
		{
			Method = method;
		}

		internal Action<IStatusDisplay, object[]> Method { get; }
	}

	public class StatusForm<T> : IStatusDisplay
	{
		private readonly BackgroundJob<T> _job;
		private object[] _parameters;

		public StatusForm(BackgroundJob<T> job)
		{
			_job = job;
		}

		public ProgressBarType Type { get; set; }

		public int Minimum { get; set; }

		public int Maximum { get; set; }

		public bool CancelButtonEnabled { get; set; }

		public string Status { get; set; }

		public int Value { get; set; }

		public void SetParameters(object[] parameters)
		{
			_parameters = parameters;
		}

		public void ShowDialog()
		{
			// Runs the job at once on the caller's thread and shows no window, unlike a modal
			// dialog.
			_job.Method(this, _parameters);
		}
	}
}

namespace Autodesk.Map.IM.Exception
{
	public class IndustryModelException : System.Exception
	{
		public IndustryModelException(string message, System.Exception inner) : base(message, inner)
		{
		}
	}
}

namespace Autodesk.Map.IM.Exception.DbException
{
	public class DatabaseException : IndustryModelException
	{
		public DatabaseException(string message, System.Exception inner) : base(message, inner)
		{
		}
	}
}
