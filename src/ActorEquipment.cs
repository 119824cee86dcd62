/*
 * Reconciles saved hand-equipment records with the copies that actors already hold, and
 * regenerates health for a resting body. ActorEquipmentRecords parses each saved item, groups the
 * copies by owner and ID taken from the authored map, and marks redundant pristine copies as
 * Discarded. ActorEquipmentRestore then gives an accepted item its surviving UID, or destroys it,
 * before the item initializes. CityGuardRecovery turns frame times into healing after a quiet
 * spell.
 */
using System.Linq;
using System.Reflection;
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
namespace OpenCierzo {
internal sealed class ActorEquipmentRecords{sealed class Entry{internal BasicSaveData Record;internal string UID,Owner,PreviousOwner;internal int ID;internal bool Equipped,Pristine;internal double Acquired;}
readonly List<Entry> entries=new List<Entry>();internal readonly HashSet<string> Discarded=new HashSet<string>();
internal ActorEquipmentRecords(IEnumerable<BasicSaveData> records,Dictionary<string,HashSet<int>> authored){foreach(var save in records){var xml=new XmlDocument{XmlResolver=null};using(var source=new StringReader(save.SyncData))using(var reader=XmlReader.Create(source,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=16777216}))xml.Load(reader);var root=xml["Item"];if(root==null)throw new InvalidDataException("Missing native equipment record.");
var entry=new Entry{Record=save,UID=save.Identifier.ToString(),PreviousOwner=Text(root,"PreviousOwnerUID")};
// Only records with a numeric ID are kept. A Hierarchy of "2X" means the item is equipped by owner
// X, and "1Pouch_X;..." gives owner X but leaves it unequipped; any other value leaves Owner null.
if(int.TryParse(Text(root,"ID"),out entry.ID)){var hierarchy=Text(root,"Hierarchy");entry.Equipped=hierarchy.StartsWith("2",StringComparison.Ordinal);if(entry.Equipped)entry.Owner=hierarchy.Substring(1);else if(hierarchy.StartsWith("1Pouch_",StringComparison.Ordinal))entry.Owner=hierarchy.Substring(7).Split(';')[0];
// Unreadable or non-finite times become negative infinity, so those copies sort first. Only
// pristine copies are ever discarded.
entry.Acquired=double.TryParse(Text(root,"AquireTime"),NumberStyles.Float,CultureInfo.InvariantCulture,out var acquired)&&!double.IsNaN(acquired)&&!double.IsInfinity(acquired)?acquired:double.NegativeInfinity;var extensions=Text(root,"ItemExtensions");entry.Pristine=Text(root,"IsNew")=="1"&&Text(root,"PreviousContainerUID")=="-"&&string.IsNullOrEmpty(entry.PreviousOwner)&&string.IsNullOrEmpty(Text(root,"Enchantments"))&&(string.IsNullOrEmpty(extensions)||extensions=="WeaponLoadoutItem;-1;0");entries.Add(entry);}}
// conflicted spans all groups, so one double-equipped group lets single-held groups elsewhere be
// cleaned as well.
var groups=entries.Where(e=>Owned(e,authored)).GroupBy(e=>e.Owner+"/"+e.ID).ToArray();var conflicted=groups.Any(g=>g.Count(e=>e.Equipped)>1);
foreach(var group in groups){var held=group.Where(e=>e.Equipped).ToArray();var exactStarter=group.Where(e=>!e.Pristine).OrderBy(e=>e.Acquired).ThenBy(e=>e.UID,StringComparer.Ordinal).FirstOrDefault();var loadout=entries.Any(e=>e.Owner==null&&e.PreviousOwner==group.First().Owner&&e.ID==group.First().ID);
// A group proceeds when two or more copies are equipped. It also proceeds when some group is
// conflicted and this one has one equipped copy, several pristine copies, and either a
// non-pristine copy or a loadout record.
if(held.Length<2&&!(conflicted&&held.Length==1&&group.Count(e=>e.Pristine)>1&&(exactStarter!=null||loadout)))continue;
// Keep the earliest non-pristine copy; failing that, keep none if a loadout record exists, else
// keep the earliest copy. For example, pristine copies acquired at 3 and 5 keep the one at 3.
var preserved=exactStarter??(loadout?null:group.OrderBy(e=>e.Acquired).ThenBy(e=>e.UID,StringComparer.Ordinal).First());foreach(var extra in group)if(extra!=preserved&&extra.Pristine)Discarded.Add(extra.UID);if(group.Count(e=>e.Equipped&&!Discarded.Contains(e.UID))>1)throw new InvalidDataException("Ambiguous saved hand equipment for "+group.First().Owner+"; original save preserved.");}}
static string Text(XmlElement root,string name){return root[name]==null?"":root[name].InnerText;}
static bool Owned(Entry e,Dictionary<string,HashSet<int>> authored){HashSet<int> ids;return e.Owner!=null&&authored.TryGetValue(e.Owner,out ids)&&ids.Contains(e.ID);}
internal string EquippedUID(string owner,int id){return entries.Where(e=>e.Equipped&&e.Owner==owner&&e.ID==id&&!Discarded.Contains(e.UID)).Select(e=>e.UID).SingleOrDefault();}
}
internal static class ActorEquipmentRestore{static readonly BindingFlags Private=BindingFlags.Instance|BindingFlags.NonPublic;
internal static Character Owner(Item item){if(!item||item.SaveType!=Item.SaveTypes.SaveData||!item.transform.parent)return null;var slot=item.transform.parent.GetComponent<EquipmentSlot>();if(!slot||(slot.SlotType!=EquipmentSlot.EquipmentSlotIDs.RightHand&&slot.SlotType!=EquipmentSlot.EquipmentSlotIDs.LeftHand)||item.ItemID<2000000||item.ItemID>=2400000)return null;return item.GetComponentInParent<Character>();}
/// <summary>
/// The UID must be set before the item initializes or registers, so a call after that throws.
/// Without a saved UID the item is destroyed, after the slot fields that point at it are cleared.
/// </summary>
internal static void Prepare(Item item,string savedUID){if((bool)typeof(Item).GetField("m_initialized",Private).GetValue(item)||(bool)typeof(Item).GetField("m_uidRegistered",Private).GetValue(item))throw new InvalidOperationException("Authored weapon initialized before save reconciliation: "+item.ItemID);if(savedUID!=null){item.UID=savedUID;return;}var slot=item.transform.parent.GetComponent<EquipmentSlot>();foreach(var name in new[]{"m_lastEquippedItem","m_editorEquippedItem"}){var held=typeof(EquipmentSlot).GetField(name,Private);if(held==null)throw new MissingFieldException("EquipmentSlot",name);if((Item)held.GetValue(slot)==item)held.SetValue(slot,null);}UnityEngine.Object.DestroyImmediate(item.gameObject);}
}
internal sealed class CityGuardRecovery{internal const float Delay=60,PerSecond=.2f;float last=-1,quiet;
internal void Reset(){last=-1;quiet=0;}
/// <summary>
/// A first call, a gap over one second, a backward time or an unsafe state resets quiet and heals
/// nothing. Only time past Delay heals: quiet 59.5 plus a dt of 1 gives 0.5 s, so 0.1 health,
/// capped at the missing health.
/// </summary>
internal float Tick(float now,bool safe,bool eligible,float current,float maximum){float dt=last<0?0:now-last;last=now;if(!safe||dt<0||dt>1||float.IsNaN(dt)||float.IsInfinity(dt)){quiet=0;return 0;}if(!eligible||current<=0||maximum<=0||float.IsNaN(current)||float.IsNaN(maximum)){quiet=0;return 0;}float previous=quiet;quiet+=dt;float eligibleTime=Math.Max(0,quiet-Delay)-Math.Max(0,previous-Delay);return Math.Max(0,Math.Min(maximum-current,eligibleTime*PerSecond));}
internal void Apply(Character body,bool safe,bool atPost,float now){var stats=body?body.Stats:null;if(!stats){Reset();return;}float amount=Tick(now,safe,atPost&&!body.IsDead,stats.CurrentHealth,stats.ActiveMaxHealth);if(amount>0&&now-body.LastHurtTime>=Delay)stats.AffectHealth(amount);}}
}
