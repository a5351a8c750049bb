/*
 * Holds a voice state message read through data contract serialization, with each public field
 * mapped to the lower-camel key in its DataMember name.
 */
using System;
using System.Runtime.Serialization;
namespace RalriVo {
 /// <summary>
 /// A key that is missing from the message leaves its field at the default value: null, false or
 /// zero.
 /// </summary>
 [DataContract]sealed class OnlineVoiceState {
  [DataMember(Name="type")]public string Type;[DataMember(Name="owner")]public string Owner;[DataMember(Name="name")]public string Name;[DataMember(Name="turn")]public string Turn;
  [DataMember(Name="music")]public bool Music;[DataMember(Name="queue")]public string[] Queue;[DataMember(Name="position")]public int Position;[DataMember(Name="upNext")]public bool UpNext;
  [DataMember(Name="acceptSeconds")]public int AcceptSeconds;[DataMember(Name="remaining")]public int Remaining;[DataMember(Name="reconnecting")]public bool Reconnecting;[DataMember(Name="graceSeconds")]public int GraceSeconds;
 }}
