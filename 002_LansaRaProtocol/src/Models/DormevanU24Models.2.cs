namespace LansaRa.Protocol.Models;

public enum DormevanU24ChecksumMode { Off=0,Check=1,Verify=2 }
public enum DormevanU24DataValidity { Valid,Invalid }
public enum DormevanU24MeasurementStatus { Ok,Under,Over }
public enum DormevanU24LoggingState { NoData,Logging,DataAvailable }
public enum DormevanU24ResponseKind { Ok,Busy,Error,Invalid }
public enum DormevanU24UpdateRate { ExtraSlow=0,Slow=1,Normal=2,Fast=3 }
