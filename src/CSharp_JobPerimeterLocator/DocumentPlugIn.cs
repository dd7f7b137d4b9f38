using System;
using System.Linq;

using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.DAL;
using Autodesk.Map.IM.Data.Jobs3;
using Autodesk.Map.IM.Data.Provider;
using Autodesk.Map.IM.Data.Spatial_Mask;
using Autodesk.Map.IM.Data.SpatialQueryService;
using Autodesk.Map.IM.Data.Util;
using Autodesk.Map.IM.Exception;
using Autodesk.Map.IM.Forms;
using Autodesk.Map.IM.Forms.Desktop;
using Autodesk.Map.IM.Graphic;
using Autodesk.Map.IM.JobPerimeterLocator.Properties;
using Autodesk.Map.IM.Services;
using Autodesk.Map.IM.SpatialService;

namespace Autodesk.Map.IM.JobPerimeterLocator
{
	/// <summary>
	/// Registers itself as the connection's perimeter calculator, so perimeter creation on the
	/// connection is routed to InsertPerimeter.
	/// </summary>
	public class DocumentPlugIn : Autodesk.Map.IM.Forms.DocumentPlugIn, IPerimeterCalculator
	{
		/// <summary>
		/// Override OnLoad and OnUnload to enable/disable a custom perimenter calculator to the connection.
		/// </summary>
		public override void OnLoad(object sender, EventArgs e)
		{
			Document.Connection.SetPerimeterCalculator(this);
			Document.Connection.JobSelected += new Events.JobEventHandler(this.Connection_JobSelected);
		}

		/// <summary>
		/// Override OnUnload to disable performance enhancement perimenter calculator from the connection.
		/// </summary>
		public override void OnUnload(object sender, EventArgs e)
		{
			Document.Connection.SetPerimeterCalculator(null);
			// Removing a newly created delegate still detaches the handler, because delegates
			// compare equal when they have the same target and method.
			Document.Connection.JobSelected -= new Events.JobEventHandler(this.Connection_JobSelected);
			base.OnUnload(sender, e);
		}

		/// <summary>
		/// Handle JobSelected event of TBConnection, only when there is at one editable job extent, then
		/// perform perimeter bufferring, in case some perimeters are not buffered for better performance.
		/// </summary>
		/// <param name="sender">Object that fires this event</param>
		/// <param name="e">Event related information</param>
		public void Connection_JobSelected(object sender, Events.JobEventArgs e)
		{
			// Only do this action when there is one Job Topic's state is editable.
			bool needBufferPerimeters = false;
			// One editable topic is enough to trigger buffering, so the loop stops at the first
			// one.
			foreach (JobTopic jobTopic in e.Job.JobTopics)
			{
				if (jobTopic.CurrentJobState.FeaturesEditable)
				{
					needBufferPerimeters = true;
					break;
				}
			}
			if (needBufferPerimeters)
			{
				TBConnection tbConnection = Document.Connection;
				// Counting first means the progress dialog is only shown when at least one
				// perimeter is waiting to be buffered.
				long numToBuffer = getNumOfUnbufferedPerimeters(e.Job.ID, tbConnection);
				if (numToBuffer > 0)
				{
					BackgroundJob<object> job = new BackgroundJob<object>(performPerimeterBuffering);
					StatusForm<object> form = new StatusForm<object>(job);
					form.Type = ProgressBarType.mbmpbtFraction;
					form.Minimum = 0;
					form.Maximum = (int)numToBuffer;
					form.CancelButtonEnabled = false;
					
					form.Status = Resources.BufferingStatusMessage;

					// The order and boxed types must match the unpacking in
					// performPerimeterBuffering: job ID as long, the connection, then the count as
					// a boxed long.
					form.SetParameters(new object[] { e.Job.ID, tbConnection, numToBuffer });
					try
					{
						form.ShowDialog();
					}
					catch (IndustryModelException ex)
					{
						Application.MessageBox(ex.Message);
					}
				}

			}
		}


		/// <summary>
		/// Get the number of perimeter features not being buffered of the current job.
		/// </summary>
		/// <param name="jobID">ID of a job.</param>
		/// <param name="conn">Connection object used to execute the query</param>
		/// <returns>Total number of unbuffered perimeters of the current job.</returns>
		private long getNumOfUnbufferedPerimeters(long jobID, TBConnection conn)
		{

			long result = 0;
			// Groups by perimeter ID, so each unbuffered perimeter counts once, as in the
			// buffering query. The count then matches the rows the progress form steps through.
			string sql = "SELECT COUNT (*) FROM (SELECT a.ID, b.buffer FROM tb_job_perimeter a, " +
			   "(SELECT   jp.ID, MAX (jd.buffer) buffer FROM tb_job_dictionary jd, tb_job_fclass jf, " +
			   "tb_job_topic jt, tb_job_perimeter jp WHERE jd.perimeter_f_class_id = jp.f_class_id " +
			   "AND jd.f_class_id = jf.f_class_id AND jf.job_topic_id = jt.ID " +
			   "AND jt.job_id = jp.job_id AND jt.job_id = :jobID AND jp.is_not_buffered = 1 " +
			   "GROUP BY jp.f_class_id, jp.ID) b WHERE a.ID = b.ID) c";

			using (Command cmd = new Command(sql, conn))
			{
				DataParameter param = new DataParameter("jobID", DbDataType.eLONG, System.Data.ParameterDirection.Input);
				param.Value = jobID;
				cmd.Parameters.Add(param);
				using (DataReader reader = cmd.ExecuteReader())
				{
					if (reader.Read())
					{
						// No row leaves the result at 0, and the caller then skips buffering.
						result = reader.GetInt64(0);
					}
				}
					
			}
			
			return result;
		}

		/// <summary>
		/// Buffer the perimeter polygons which required buffer but not buffered.
		/// </summary>
		private void performPerimeterBuffering(IStatusDisplay display, params object[] parameters)
		{
			if (parameters.Length != 3)
			{
				throw new ArgumentException();
			}
			long jobID = (long)parameters[0];
			TBConnection conn = (TBConnection)parameters[1];
			// The count arrives as a boxed long, so it must be unboxed as long before narrowing;
			// casting the object straight to int would throw InvalidCastException.
			int numToBuffer = (int)(long)parameters[2];
			display.Value = 0;
			SpatialService.ISpatialService spatialService =
				Document.ApplicationObject.Services.GetService(typeof(ISpatialService)) as ISpatialService;

			string sql = "SELECT a.ID, b.buffer, a.geom FROM tb_job_perimeter a, " +
			   "(SELECT   jp.ID, MAX (jd.buffer) buffer FROM tb_job_dictionary jd, tb_job_fclass jf, " +
			   "tb_job_topic jt, tb_job_perimeter jp WHERE jd.perimeter_f_class_id = jp.f_class_id " +
			   "AND jd.f_class_id = jf.f_class_id AND jt.JOB_ID = jp.JOB_ID AND jf.job_topic_id = jt.ID " +
			   "AND jt.job_id = :jobID AND jp.is_not_buffered = 1 " +
			   "GROUP BY jp.f_class_id, jp.ID) b WHERE a.ID = b.ID";


			using (Command cmd = new Command(sql, conn))
			{
				DataParameter param = new DataParameter("jobID", DbDataType.eLONG, System.Data.ParameterDirection.Input);
				param.Value = jobID;
				cmd.Parameters.Add(param);
				using (DataReader reader = cmd.ExecuteReader())
				{
					int i = 0;
					while (reader.Read())
					{
						// Progress is set before the row is handled. With 5 rows the values shown
						// are 0 to 4, against a maximum of 5.
						display.Value = i;
						long jpID = reader.GetInt64(0);
						// The distance is the largest dictionary buffer among the feature classes
						// that feed this perimeter's class.
						double buffer = reader.GetDouble(1);
						Geometry geom = reader.GetGeometry(2);
						Geometry newGeometry = spatialService.BufferPolygon(geom, buffer);

						// Clearing IS_NOT_BUFFERED takes the row out of the is_not_buffered = 1
						// filter, so a later job selection neither counts nor buffers it again.
						sql = "UPDATE tb_job_perimeter jp set jp.GEOM = :geom, jp.IS_NOT_BUFFERED = null where jp.ID = :jpID";
						using(Command updateCmd = new Command(sql, conn))	
						{
							DataParameter geomParam = new DataParameter("geom", DbDataType.eGEOMETRY, System.Data.ParameterDirection.Input);
							// The geometry is converted through the provider's SQL builder, using
							// the column's schema info, so it binds in the provider's native form.
							ISqlBuilder sqlBuilder = Factory.GetInstance(conn).CreateSqlBuilder(conn);
							geomParam.Value = sqlBuilder.GetParameterBindingValue(newGeometry, DbDataType.eGEOMETRY,
								conn.GetSchemaInfo().GetLazyAttribute("TB_JOB_PERIMETER", "GEOM"));
							updateCmd.Parameters.Add(geomParam);
							DataParameter idParam = new DataParameter("jpID", DbDataType.eLONG, System.Data.ParameterDirection.Input);
							idParam.Value = jpID;
							updateCmd.Parameters.Add(idParam);
							updateCmd.ExecuteNonQuery();
						}
						i++;
					}
				}
			}
		}

		/// <summary>
		/// Creates the job perimeters of the selected job from the given polygon features.
		/// </summary>
		/// <param name="polygonFeature">One polygon feature or a set of polygon feature that define setting area.</param>
		/// <param name="conn">Database connection.</param>
		public void InsertPerimeter(Autodesk.Map.IM.Data.FeatureList polygonFeature, TBConnection conn)
		{
		
			// The locator sets the connection's default spatial tolerance on the spatial service
			// before it computes anything.
			JobPerimeterLocator locator = new JobPerimeterLocator(Document, conn.DefaultSpatialTolerance, conn);
			locator.CreatePerimeters(polygonFeature);
		}

		/// <summary>
		/// Returns whether a license is available for this plug-in.
		/// </summary>
		/// <returns>flag if license is availiable for this user.</returns>
		public override bool LicenseAvailable()
		{
			return base.LicenseAvailable();
		}
	}
}
