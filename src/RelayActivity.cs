/*
 * Holds one activity's settings: a new Guid identity, display name and symbol, start, stop and
 * status strings, and a Utility key that marks built-in utilities.
 */
using System;
namespace Relay.Windows;
public sealed class RelayActivity{public Guid Id{get;set;}=Guid.NewGuid();public string Name{get;set;}="";public string Symbol{get;set;}="•";public bool Command{get;set;}public string Start{get;set;}="";public string Stop{get;set;}="";public string Status{get;set;}="";public string Utility{get;set;}="";}
