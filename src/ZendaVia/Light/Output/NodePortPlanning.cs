/*
 * Immutable records form the node plan that node packet previews read: a show's nodes and their
 * ports.
 */
namespace ZendaVia.Light.Output;
sealed record NodePort(int Port,string Direction,string Protocol,int SourceUniverse,int WireUniverse,int Priority);
sealed record OutputNode(string Id,string Name,string Ip,NodePort[] Ports);
sealed record NodePlan(string Schema,string ShowId,OutputNode[] Nodes);
