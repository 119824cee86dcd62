/*
 * Attaches one newly loaded outdoor NavMesh, shifted by a join offset, beside the existing town
 * navigation, and bridges the two with a link only while a gate is open. BeforeLoad must run
 * before the asset loads so that Activate can spot the new NavMeshData. Update and ValidateSpawns
 * rely on the seam and outward direction that Activate stores. NavigationTriangles finds the
 * triangles the attachment added.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
namespace OpenCierzo {
internal sealed class OutdoorNavigation:IDisposable{HashSet<int> before;NavMeshDataInstance landscape;NavMeshLinkInstance gate;
Vector3 seam,outward;bool linked,loaded;internal NavMeshTriangulation JoinedApproach;
internal void BeforeLoad(){before=new HashSet<int>(Resources.FindObjectsOfTypeAll<NavMeshData>().Select(d=>d.GetInstanceID()));}
internal void Activate(Vector3 translation,Vector3 position,Vector3 direction,Action<string> log){if(loaded)throw new InvalidOperationException("Outdoor navigation already attached.");
// Exactly one unseen NavMeshData named NavMesh must appear; finding zero or several throws.
var added=Resources.FindObjectsOfTypeAll<NavMeshData>().Where(d=>d&&d.name=="NavMesh"&&!before.Contains(d.GetInstanceID())).ToArray();
if(added.Length!=1)throw new InvalidOperationException("Expected one newly loaded authored Chersonese navigation asset; found "+added.Length+".");var authored=added[0];
var existing=NavMesh.CalculateTriangulation();
landscape=NavMesh.AddNavMeshData(authored,authored.position+translation,authored.rotation);
if(!landscape.valid)throw new InvalidOperationException("Translated outdoor navigation could not be attached.");
// JoinedApproach keeps only the triangles that are present after attaching but not before.
JoinedApproach=NavigationTriangles.Added(existing,NavMesh.CalculateTriangulation());
loaded=true;seam=position;outward=direction;log("Authored Chersonese navigation attached at join offset "+translation+"; native town navigation preserved.");
}
internal void Update(bool open){if(!loaded||linked==open)return;
// The old link is removed first. If the checks below throw, linked stays false, so the next open
// call retries.
if(gate.valid)gate.Remove();linked=false;if(!open)return;
// Endpoints are sampled 7 units to each side of the seam along outward, within 8 units, on any
// area.
NavMeshHit outside,inside;if(!NavMesh.SamplePosition(seam-outward*7f,out outside,8f,-1)||!NavMesh.SamplePosition(seam+outward*7f,out inside,8f,-1))throw new InvalidOperationException("Navigation endpoints at the open gate were not found.");
// Each endpoint must land more than 1 unit on its own side, and their heights may differ by at
// most 4.
if(Vector3.Dot(outside.position-seam,outward)>=-1f||Vector3.Dot(inside.position-seam,outward)<=1f||Math.Abs(outside.position.y-inside.position.y)>4f)throw new InvalidOperationException("Gate navigation endpoints are on the wrong side or elevation.");
// A negative costModifier leaves the area's own cost in use.
gate=NavMesh.AddLink(new NavMeshLinkData{startPosition=outside.position,endPosition=inside.position,width=4.1f,bidirectional=true,costModifier=-1,agentTypeID=0,area=0});if(!gate.valid)throw new InvalidOperationException("Gate navigation connection could not be attached.");linked=true;}
internal void ValidateSpawns(IEnumerable<Vector3> positions,Action<string> log){if(!loaded)throw new InvalidOperationException("Outdoor navigation is not attached.");
// Positions at least 50 units out along outward count as outside, and as reachable if navigation
// lies within 8 units. Both counts must be nonzero.
int outside=0,reachable=0;foreach(var position in positions)if(!(Vector3.Dot(position-seam,outward)<50)){outside++;NavMeshHit hit;if(NavMesh.SamplePosition(position,out hit,8f,-1))reachable++;}
if(outside==0||reachable==0)throw new InvalidOperationException("Relocated outdoor spawn points have no nearby navigation ("+reachable+"/"+outside+").");
log("Outdoor navigation check: "+reachable+"/"+outside+" relocated spawn points have a nearby native NavMesh; authored spawning and AI distance checks retained.");}
public void Dispose(){if(gate.valid)gate.Remove();if(landscape.valid)landscape.Remove();linked=loaded=false;before=null;JoinedApproach=default(NavMeshTriangulation);}}
internal static class NavigationTriangles{internal static NavMeshTriangulation Added(NavMeshTriangulation before,NavMeshTriangulation after){
var counts=new Dictionary<Key,int>();
// Each old triangle is counted under a key of its sorted vertices and area, so vertex order does
// not matter.
for(int i=0;i<before.indices.Length;i+=3){var k=new Key(before.vertices[before.indices[i]],before.vertices[before.indices[i+1]],before.vertices[before.indices[i+2]],before.areas[i/3]);int n;counts.TryGetValue(k,out n);counts[k]=n+1;}
var indices=new List<int>();var areas=new List<int>();
// Each new triangle cancels one matching old count; unmatched triangles are kept, still indexing
// after.vertices.
for(int i=0;i<after.indices.Length;i+=3){var k=new Key(after.vertices[after.indices[i]],after.vertices[after.indices[i+1]],after.vertices[after.indices[i+2]],after.areas[i/3]);int n;if(counts.TryGetValue(k,out n)&&n>0)counts[k]=n-1;else{indices.Add(after.indices[i]);indices.Add(after.indices[i+1]);indices.Add(after.indices[i+2]);areas.Add(after.areas[i/3]);}}
return new NavMeshTriangulation{vertices=after.vertices,indices=indices.ToArray(),areas=areas.ToArray()};}
/// <summary>
/// Three compare-and-swaps put the vertices in order by x, then y, then z.
/// </summary>
struct Key:IEquatable<Key>{Vector3 a,b,c;int area;internal Key(Vector3 x,Vector3 y,Vector3 z,int value){if(Compare(x,y)>0){var t=x;x=y;y=t;}if(Compare(y,z)>0){var t=y;y=z;z=t;}if(Compare(x,y)>0){var t=x;x=y;y=t;}a=x;b=y;c=z;area=value;}
static int Compare(Vector3 x,Vector3 y){var result=x.x.CompareTo(y.x);if(result==0)result=x.y.CompareTo(y.y);if(result==0)result=x.z.CompareTo(y.z);return result;}
public bool Equals(Key k){return a.Equals(k.a)&&b.Equals(k.b)&&c.Equals(k.c)&&area==k.area;}public override bool Equals(object o){return o is Key&&Equals((Key)o);}public override int GetHashCode(){return ((a.GetHashCode()*397^b.GetHashCode())*397^c.GetHashCode())*397^area;}}}
}
