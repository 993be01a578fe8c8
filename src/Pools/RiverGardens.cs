/*
 * Answers pond and river queries by location and registers the River Ambience Stone. Pond queries
 * pick the live pond whose footprint edge is nearest a point and blend water heights across its
 * joined group. RiverGardenSection components keep a static Active list and rebuild their river
 * spans from the Section delegate after a Changed event. Settings lookup, access checks and
 * firefly emitter shapes all use those spans.
 */
using System;
using UnityEngine;

namespace DradaFen.Pools
{
 public static class RiverGardens
 {
  /// <summary>
  /// Both tests ignore height. Contains requires the point to project within the segment's ends,
  /// then measures horizontal distance to Closest against Width/2+2; for Width 4 a point 3.9 m
  /// beside the line is inside and 4.1 m is outside.
  /// </summary>
  public struct Span{public Vector3 A,B;public float Width;public Span(Vector3 a,Vector3 b,float width){A=a;B=b;Width=width;}public Vector3 Closest(Vector3 p){Vector3 d=B-A;d.y=0;Vector3 r=p-A;r.y=0;return Vector3.Lerp(A,B,Mathf.Clamp01(Vector3.Dot(r,d)/Mathf.Max(.001f,d.sqrMagnitude)));}public bool Contains(Vector3 p){Vector3 d=B-A;d.y=0;Vector3 r=p-A;r.y=0;float t=Vector3.Dot(d,r);if(t<-.001f||t>d.sqrMagnitude+.001f)return false;Vector3 c=p-Closest(p);return c.x*c.x+c.z*c.z<=Mathf.Pow(Width*.5f+2,2);}}
  /// <summary>
  /// Supplies the spans for a position; while unset, sections get an empty list.
  /// </summary>
  public static Func<Vector3,System.Collections.Generic.List<Span>> Section;
  public static event Action Changed;
  public static event Action PondsChanged;
  public static event Action<Bounds> PondRegionChanged;
  /// <summary>
  /// Listeners to PondsChanged run before those to PondRegionChanged.
  /// </summary>
  internal static void NotifyPondsChanged(Bounds region){PondsChanged?.Invoke();PondRegionChanged?.Invoke(region);}
  public static void NotifyChanged(){Changed?.Invoke();}
  public static bool ConfigureOutdoorWater(Material material)=>OutdoorWater.Apply(material);
  public static Material OutdoorWaterSource()=>OutdoorWater.Source();
  public static float RawPondLevel(Vector3 p)=>PondNetwork.RawWaterLevel(p);
  /// <summary>
  /// Returns null when no live pond exists; otherwise a fresh material cloned from the water prefab
  /// and given clear-water settings.
  /// </summary>
  public static Material CreatePondMaterial(Vector3 point)
  {
   GardenPiece owner=null;float best=float.PositiveInfinity;
   foreach(GardenPiece p in GardenPiece.Ponds)if(p&&p.Live){float e=(float)PondMergeMath.Edge(PondNetwork.Footprint(p),point.x,point.z);if(e<best){best=e;owner=p;}}
   if(!owner)return null;
   Material m=new Material(GardenPrefabs.Water);
   PondBuilder.ConfigureClearWater(m);
   return m;
  }
  public static bool PondConnection(Vector3 point,out float edge,out float height)
  {
   edge=float.PositiveInfinity;height=0;GardenPiece owner=null;
   foreach(GardenPiece p in GardenPiece.Ponds)if(p&&p.Live){float e=(float)PondMergeMath.Edge(PondNetwork.Footprint(p),point.x,point.z);if(e<edge){edge=e;owner=p;}}
   // Points 4 or more from every live pond's edge are not connected.
   if(!owner||edge>=4)return false;
   var parts=PondNetwork.Group(owner);
   double nearest=double.PositiveInfinity;
   foreach(GardenPiece p in parts)nearest=Math.Min(nearest,PondMergeMath.Edge(PondNetwork.Footprint(p),point.x,point.z));
   double weight=0,sum=0;
   foreach(GardenPiece p in parts)
   {
    // Each part's weight falls exponentially with how much farther its edge is than the nearest
    // one. A part 0.5 farther gets exp(-1.2) ≈ 0.30 of the weight, so the height leans strongly
    // toward the closest pond.
    double d=Math.Exp(-(PondMergeMath.Edge(PondNetwork.Footprint(p),point.x,point.z)-nearest)*2.4);
    weight+=d;sum+=d*p.WaterHeight;
   }
   // The nearest part always contributes weight 1.
   height=(float)(sum/weight);
   return true;
  }
  /// <summary>
  /// Gives positive infinity when there are no live ponds.
  /// </summary>
  public static float PondEdge(Vector3 p){float best=float.PositiveInfinity;foreach(GardenPiece pond in GardenPiece.Ponds)if(pond&&pond.Live)best=Mathf.Min(best,(float)PondMergeMath.Edge(PondNetwork.Footprint(pond),p.x,p.z));return best;}
  public static float WaterLevel(Vector3 p)=>SampleWater?.Invoke(p)??float.NegativeInfinity;public static float PondLevel(Vector3 p)=>PondNetwork.WaterLevel(p);public static void ConfigureWater(Material material)=>PondBuilder.ConfigureClearWater(material);public static void BindOutdoorWater(MeshRenderer renderer)=>OutdoorWater.Bind(renderer);
  public static Func<Vector3,float> SampleWater;public static Func<Vector3,float,float> JoinPondWater;
  public static Action<GardenPiece,Mesh,Material> ConfigurePondSurface;
  /// <summary>
  /// Among live sections containing p, the highest GroupRevision wins. Ties go to the piece with
  /// the lowest x, then z, then y, so the result does not depend on Active's order.
  /// </summary>
  public static GardenSettings SettingsAt(Vector3 p){RiverGardenSection best=null;foreach(RiverGardenSection piece in RiverGardenSection.Active)if(piece&&piece.Piece&&piece.Piece.Live&&piece.Contains(p)&&(!best||piece.Piece.Settings.GroupRevision>best.Piece.Settings.GroupRevision||piece.Piece.Settings.GroupRevision==best.Piece.Settings.GroupRevision&&Compare(piece.transform.position,best.transform.position)<0))best=piece;return best?best.Piece.Settings:null;}
  static int Compare(Vector3 a,Vector3 b){int c=a.x.CompareTo(b.x);if(c!=0)return c;c=a.z.CompareTo(b.z);return c==0?a.y.CompareTo(b.y):c;}
  /// <summary>
  /// Returns the first containing section in Active order, and does not check Live.
  /// </summary>
  public static GardenPiece AtSection(Vector3 p){foreach(RiverGardenSection s in RiverGardenSection.Active)if(s&&s.Contains(p))return s.Piece;return null;}
  public static bool OpenSection(Vector3 p){GardenPiece piece=AtSection(p);if(!piece||!piece.CanEdit())return false;GardenEditor.Open(piece);return true;}
  /// <summary>
  /// Does nothing when the rock prefab is unavailable.
  /// </summary>
  internal static void RegisterStone()
  { if(!GardenPrefabs.Rock)return;GameObject prefab=GardenPrefabs.Root("piece_arcanewaters_river_ambience","River Ambience Stone","",2);Transform visual=prefab.transform.Find("garden_visual");GardenPrefabs.AddVisual(GardenPrefabs.Rock,visual,.65f);prefab.AddComponent<GardenPiece>().Shape=-2;prefab.AddComponent<RiverGardenSection>();prefab.GetComponent<Piece>().m_icon=Plugin.BuildIcon("river-ambience",GardenPrefabs.Icon);GardenPrefabs.Register(prefab,"River Ambience Stone","Controls ambience, river audio and fireflies along 20 metres of ArcaneNaturalWaters river. Place beside the channel, then press E. Does not plant or spawn decorations.",4,false); }
 }
 public sealed class RiverGardenSection:MonoBehaviour
 {
  /// <summary>
  /// Holds only enabled sections, since OnEnable adds and OnDisable removes.
  /// </summary>
  internal static readonly System.Collections.Generic.List<RiverGardenSection> Active=new System.Collections.Generic.List<RiverGardenSection>();
  System.Collections.Generic.List<RiverGardens.Span> spans=new System.Collections.Generic.List<RiverGardens.Span>();
  internal GardenPiece Piece;
  /// <summary>
  /// Starts true so the first Update builds spans.
  /// </summary>
  bool dirty=true;
  void Awake(){Piece=GetComponent<GardenPiece>();}
  void OnEnable(){Active.Add(this);RiverGardens.Changed+=Invalidate;dirty=true;}
  void OnDisable(){Active.Remove(this);RiverGardens.Changed-=Invalidate;}
  void Invalidate(){dirty=true;}
  /// <summary>
  /// Spans are rebuilt at most once per frame after invalidation, and only while the piece is live.
  /// </summary>
  void Update(){if(!dirty||!Piece||!Piece.Live)return;dirty=false;spans=RiverGardens.Section?.Invoke(transform.position)??new System.Collections.Generic.List<RiverGardens.Span>();Piece.RefreshRiver();}
  /// <summary>
  /// Checks five evenly spaced points per span, both ends included, each with the span's
  /// containment radius. One denied point refuses editing.
  /// </summary>
  internal bool CanEdit(){foreach(RiverGardens.Span span in spans)for(int i=0;i<=4;++i)if(!PrivateArea.CheckAccess(Vector3.Lerp(span.A,span.B,i/4f),span.Width*.5f+2,false,false))return false;return true;}
  internal bool Contains(Vector3 p){foreach(RiverGardens.Span span in spans)if(span.Contains(p))return true;return false;}
  internal void Configure(ParticleSystem particle)
  {
   // Without spans, emission is turned off and the shape is left unchanged; with spans it is turned on.
   if(spans.Count==0){var off=particle.emission;off.enabled=false;return;}
   var on=particle.emission;on.enabled=true;
   var points=new System.Collections.Generic.List<Vector3>();
   foreach(RiverGardens.Span span in spans)
   {
    // Roughly one segment per metre: a 2.3 m span gets 3 segments, giving 4 rows of 3 points.
    float length=Vector3.Distance(span.A,span.B);int segments=Mathf.Max(1,Mathf.CeilToInt(length));
    // The two side points sit 0.3 × Width either side of the centre line, in the horizontal plane.
    Vector3 forward=(span.B-span.A).normalized,side=new Vector3(-forward.z,0,forward.x)*span.Width*.3f;
    for(int i=0;i<=segments;++i)
    {
     Vector3 centre=Vector3.Lerp(span.A,span.B,i/(float)segments)+Vector3.up*.8f;
     // Points are converted into the particle system's local space because the mesh shape is read
     // there.
     points.Add(particle.transform.InverseTransformPoint(centre));
     points.Add(particle.transform.InverseTransformPoint(centre+side));
     points.Add(particle.transform.InverseTransformPoint(centre-side));
    }
   }
   Mesh positions=new Mesh(){name="River garden firefly positions"};
   positions.SetVertices(points);positions.RecalculateBounds();
  // Vertex mode emits only from these points, not from surfaces.
  var shape=particle.shape;Piece.Own(positions,shape.mesh);shape.shapeType=ParticleSystemShapeType.Mesh;shape.mesh=positions;shape.meshShapeType=ParticleSystemMeshShapeType.Vertex;shape.scale=Vector3.one;
  }
 }
 internal static class WaterfallSoundRules
 {
  /// <summary>
  /// A drop at or above the threshold selects 10, anything lower selects 9; drop 3 with threshold 3
  /// gives 10.
  /// </summary>
  internal static int Track(float drop,float threshold)=>drop>=threshold?10:9;
 }
}
