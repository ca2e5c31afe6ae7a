/*
 * Holds login input and the account returned for a signed-in user. SolrorioAccount turns a null
 * user name into an empty string and stores every other value as given.
 */
namespace PharmacyManagement.Application;
public sealed class SolrorioLoginRequest{
public string UserName{get;set;}
public string Password{get;set;}
}
public sealed class SolrorioAccount{
public SolrorioAccount(long userId,long employeeId,string userName,int? userType,int branch,string replicationCode){
UserId=userId;EmployeeId=employeeId;UserName=userName??string.Empty;UserType=userType;Branch=branch;ReplicationCode=replicationCode;
}
public long UserId{get;private set;}
public long EmployeeId{get;private set;}
public string UserName{get;private set;}
public int? UserType{get;private set;}
public int Branch{get;private set;}
public string ReplicationCode{get;private set;}
}
