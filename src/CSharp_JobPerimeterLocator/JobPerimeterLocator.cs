using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Provider;
using Autodesk.Map.IM.Data.Jobs3;
using Autodesk.Map.IM.Exception.DbException;
using Autodesk.Map.IM.SpatialService;
using Autodesk.Map.IM.Graphic;
using Autodesk.Map.IM.Forms;
using Autodesk.Map.IM.Data.Doc.Topologies;
using Autodesk.Map.IM.Data.SpatialQueryService;
using Autodesk.Map.IM.Data.Spatial_Mask;
using Autodesk.Map.IM.Services;
using Autodesk.Map.IM.Data.DAL;
using Autodesk.Map.IM.Data.Util;



// This CS file calculates the value of Job perimeters
// with option to consider features active within a Job topic (specified FeatureClasses).
namespace Autodesk.Map.IM.JobPerimeterLocator
{
	/// <summary>
	/// Provides means to create (access and update) default Job perimeter.
	/// </summary>
	/// <remarks>
	/// The selected polygons are unioned to form the default perimeter.
	/// For each area topology used by a job topic, the features interacting
	/// with the job are unioned with the default perimeter and buffered by the
	/// largest buffer configured for its perimeter feature class.
	/// For the other perimeter feature classes the default perimeter is
	/// buffered by their largest configured buffer.
	/// </remarks>
	public class JobPerimeterLocator
	{
		private ISpatialService _spatialService;
		private TBConnection _conn;
		public JobPerimeterLocator(Document document, double spatialTolerance, TBConnection aConnection)
		{
			_spatialService = document.ApplicationObject.Services.GetService(typeof(ISpatialService)) as ISpatialService;
			_spatialService.SDOTolerance = spatialTolerance;
			_conn = aConnection;
		}


		/// <summary>
		/// Create and call the methods to find perimeters.
		/// </summary>
		/// <param name="selectedFeatures">List of selected features</param>
		public void CreatePerimeters(FeatureList selectedFeatures)
		{
			

			// All perimeter writes share one transaction. Only a DatabaseException triggers the
			// explicit rollback, and it is rethrown as a job perimeter creation error.
			using (Transaction trans = _conn.BeginTransaction())
			{
				try
				{
					// With exactly one feature, its geometry is used as is, without the polygon
					// type check applied to larger lists.
					Geometry defaultPerimeter = DoUnion(selectedFeatures);

					JobPerimeter defJobPerimeter = _conn.Jobs.Selected.GetJobPerimeter(PerimeterType.Default);
					if (defJobPerimeter != null)
					{
						defJobPerimeter.Geometry = defaultPerimeter;
						defJobPerimeter.Update();
					}
					else
					{
						//create default job perimeter.
						JobPerimeter jobPerimeter = new JobPerimeter(_conn, defaultPerimeter, PerimeterType.Default,null,null);
						jobPerimeter.Create();
					}

					//Create the topology and feature class perimeters.
					List<long> jobTopicIDList = FindInteractingTopologyFeature(defaultPerimeter);
					CreatePerimeterNotInTopology(defaultPerimeter, jobTopicIDList);
					trans.Commit();
				}
				catch (DatabaseException dbe)
				{
					trans.Rollback();
					throw new Data.Jobs3.JobPerimeterCreationException(_conn.Jobs.Selected, dbe);
				}
			}
		}

		///<summary>
		///Do the union operation of selected polygons
		///</summary>
		///
		/// <param name="singlePolygons">List of selected polygons</param>
		/// <returns>Union geometrical shape</returns>
		private Autodesk.Map.IM.Graphic.Geometry DoUnion(FeatureList singlePolygons)
		{
			
			if (singlePolygons.Count == 1)
			{
				return singlePolygons[0].Geometry;
			}

			List<Autodesk.Map.IM.Graphic.Geometry> geometries = new List<Autodesk.Map.IM.Graphic.Geometry>();
			foreach (Feature singlePolygon in singlePolygons)
			{
				// Non-polygon geometries are dropped rather than passed to the union.
				if (singlePolygon.Geometry is Polygon || singlePolygon.Geometry is MultiPolygon)
				{
					geometries.Add(singlePolygon.Geometry);
				}
			}
			return _spatialService.UnionPolygon(geometries);
		}
			
		/// <summary>
		/// Finds features active within a Job topic (specified FeatureClasses) that intersect the
		/// default perimeter.
		/// </summary>
		/// <param name="defaultPerimeter">Computed default job perimeter</param>
		/// <returns>Job Topic ID list</returns>
		private List<long> FindInteractingTopologyFeature(Geometry defaultPerimeter)
		{
			List<long> JobTopicIDList = new List<long>();


			// get all job topics of the selected job
			JobTopicList topics = _conn.Jobs.Selected.JobTopics;
			foreach (JobTopic topic in topics)
			{
				foreach (Topology areaTopo in _conn.Topologies)
				{
					if (areaTopo.Type == TopologyType.Area)
					{
						foreach (FeatureClass fClass in topic.FeatureClasses)
						{
							// A topic matches an area topology when one of its classes has the
							// same name as the topology's first defining class. The comparison is
							// culture-sensitive.
							if (fClass.Name.CompareTo(areaTopo.DefiningFeatureClasses[0].Name) == 0)
							{

								// Called for its side effect of creating or updating that
								// topology's perimeter. A topic linked to several area topologies
								// is added once per topology.
								GetInteractingFeatures(defaultPerimeter, (AreaTopology)areaTopo);
								JobTopicIDList.Add(topic.ID);
								break;
							}
						}
					}
				}
			}
			return JobTopicIDList;
		}


		/// <summary>
		/// Find all topologies and job perimeters loaded in this job. 
		/// And filter the topologies intersect with job area.
		/// Then get buffered area to buffer the features in this topologies.
		/// Then creat/update job perimeter of this topologies and accordinging perimeter featureclasses.
		/// </summary>
		/// <param name="defaultPerimeter">default perimeter created before</param>
		/// <param name="areaTopo">current area topology</param>
		private void GetInteractingFeatures(Geometry defaultPerimeter, AreaTopology areaTopo)
		{
			FeatureList features = new FeatureList();

			//get features interacting with perimeter;
			ISpatialQueryService QueryService = ServiceRegistry.GlobalServices.GetService(typeof(ISpatialQueryService)) as ISpatialQueryService;
			// Without a query service no features are found, and the default perimeter is buffered
			// on its own.
			if (QueryService != null)
			{

				// The relation mask accepts intersecting overlap, covers, covered-by, inside,
				// contains and equal.
				Struct SDOStruct = new Struct();
				SDOStruct.OverlapByIntersect = true;
				SDOStruct.Covers = true;
				SDOStruct.CoveredBy = true;
				SDOStruct.Inside = true;
				SDOStruct.Contains = true;
				SDOStruct.Equal = true;

				SdoRelateParameter sdoParameter = new SdoRelateParameter(SDOStruct);

				features = QueryService.GetFeaturesInteractedWithPerimeter(areaTopo.PolygonClass, _conn.Jobs.Selected.ID, (int)PerimeterType.Default, sdoParameter, true);
			}

			//get the max buffer for Cross Job topology
			string sql = "SELECT MAX (buffer) FROM tb_job_dictionary jd, tb_job_fclass jf, tb_job_topic jt " +
			  "WHERE jd.perimeter_f_class_id = :perimeterFC_ID AND jd.f_class_id = jf.f_class_id AND jf.job_topic_id = jt.ID AND jt.job_id = :jobID";
			// This fallback applies only when the reader returns no row.
			double maxBuffer = 0.005;
			using (Command cmd = new Command(sql, _conn))
			{
				DataParameter param = new DataParameter("perimeterFC_ID", DbDataType.eLONG, System.Data.ParameterDirection.Input);
				param.Value = areaTopo.DefiningFeatureClasses[0].PerimeterFeatureClassID;
				cmd.Parameters.Add(param);
				param = new DataParameter("jobID", DbDataType.eLONG, System.Data.ParameterDirection.Input);
				param.Value = _conn.Jobs.Selected.ID;
				cmd.Parameters.Add(param);
				using (DataReader reader = cmd.ExecuteReader())
				{
					if (reader.Read())
					{
						maxBuffer = reader.GetDouble(0);
					}
				}
			}
			Geometry tempPerimeter = null;
			// The interacting features are unioned with the default perimeter first and then
			// buffered once. For example, features plus the default area, buffered by 10, give one
			// polygon.
			if (features.Count > 0)
			{
				tempPerimeter = DoUnion(features);
				if (tempPerimeter == null)
				{
					return ;
				}
				if (defaultPerimeter != null)
				{
					List<Autodesk.Map.IM.Graphic.Geometry> geometries = new List<Autodesk.Map.IM.Graphic.Geometry>();
					geometries.Add(tempPerimeter);
					geometries.Add(defaultPerimeter);
					tempPerimeter = _spatialService.UnionPolygon(geometries);
				}
				tempPerimeter = _spatialService.BufferPolygon(tempPerimeter, maxBuffer);
			}
			else
			{
				// Nothing is written when there are no features and no default perimeter.
				if (defaultPerimeter == null)
				{
					return;
				}
				tempPerimeter = _spatialService.BufferPolygon(defaultPerimeter, maxBuffer);
			}

			if (tempPerimeter == null)
			{
				return;
			}

			// An existing perimeter is reused only if its type, topology and perimeter class all
			// match. Otherwise a new one is created.
			JobPerimeter jobPerimeter = _conn.Jobs.Selected.GetJobPerimeters().FirstOrDefault(perimeter => perimeter.JobPerimeterType.Type == PerimeterType.TopologyDefault && perimeter.TopologyID == areaTopo.ID && perimeter.FeatureClass == areaTopo.DefiningFeatureClasses[0].PerimeterFeatureClass);

			//Save new perimter to database.
			if (jobPerimeter != null)
			{
				jobPerimeter.Geometry = tempPerimeter;
				jobPerimeter.Update();
			}
			else
			{
				JobPerimeter newjobPerimeter = new JobPerimeter(_conn, tempPerimeter,
							PerimeterType.TopologyDefault, areaTopo, areaTopo.DefiningFeatureClasses[0].PerimeterFeatureClass);
				newjobPerimeter.Create();
			}
		}


		/// <summary>
		/// Update default job perimeter of feature class which is in none topology topics.
		/// </summary>
		/// <param name="defaultPerimeter">default perimeter</param>
		/// <param name="TopicIDList">List of topic id</param>
		private void CreatePerimeterNotInTopology(Geometry defaultPerimeter, IEnumerable<long> TopicIDList)
		{
			 // The cache is keyed by buffer distance. For example, if two classes both have max
			 // buffer 10, the default perimeter is buffered once and both perimeters get that same
			 // geometry.
			 Dictionary<double, Geometry> buffers = new Dictionary<double, Geometry>();

			 ISqlBuilder sqlBuilder = Factory.GetInstance(_conn).CreateSqlBuilder(_conn);
			 // Covers only perimeter classes of topics not already handled through a topology.
			 // Each class appears once, with its largest buffer.
			 string sql = string.Format("SELECT jd.PERIMETER_F_CLASS_ID, max(jd.buffer) FROM tb_job_dictionary jd, tb_job_fclass jf, tb_job_topic jt "+
					   "WHERE not ({0}) and jd.PERIMETER_F_CLASS_ID is not null AND jd.f_class_id = jf.f_class_id AND jf.job_topic_id = jt.ID " +
					   "AND jt.job_id = :jobID group by jd.PERIMETER_F_CLASS_ID ", sqlBuilder.BuildInCondition("jt.ID", Data.Provider.DbDataType.eLONG, TopicIDList,
					   _conn.GetSchemaInfo().GetLazyAttribute("TB_JOB_TOPIC", "ID")));

			using (Command cmd = new Command(sql, _conn))
			{
				DataParameter param = new DataParameter("jobID", DbDataType.eLONG, System.Data.ParameterDirection.Input);
				param.Value = _conn.Jobs.Selected.ID;
				cmd.Parameters.Add(param);
				using (DataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						long perimeterFC_ID = reader.GetInt64(0);
						double buffer = reader.GetDouble(1);
						if (!buffers.ContainsKey(buffer))
						{
							Geometry tempPerimeter = _spatialService.BufferPolygon(defaultPerimeter, buffer);
							buffers.Add(buffer, tempPerimeter);
						}
						// A topology ID of -1 marks perimeters not tied to any topology.
						JobPerimeter jobPerimeter = _conn.Jobs.Selected.GetJobPerimeters().FirstOrDefault(perimeter => perimeter.JobPerimeterType.Type == PerimeterType.TopologyDefault && perimeter.TopologyID == -1 && perimeter.FeatureClassID == perimeterFC_ID);

						//Save new perimter to database.
						if (jobPerimeter != null)
						{
							jobPerimeter.Geometry = buffers[buffer];
							jobPerimeter.Update();
						}
						else
						{
							JobPerimeter newjobPerimeter = new JobPerimeter(_conn, buffers[buffer],
										PerimeterType.TopologyDefault, null, _conn.FeatureClasses[perimeterFC_ID]);
							newjobPerimeter.Create();
						}
							
					}
					
				}
			}
		}
	}
	
}
