/*
 * Runs the user admin commands by passing CommandRequest parameters to UserProvider and returning
 * CommandResponse objects. Results are sent back as JSON or plain text. Any failure is thrown
 * inside the try and comes back as Success=false with the exception message. Create, update,
 * delete, count and password change open a thread log session first and release it on both exit
 * paths. Their catch blocks log the whole exception object, except GetUserCount, which logs no
 * error. Listing and single-user lookup do no logging.
 */
using System;
using DravaZo.Cmdlet;
using DravaZo.User;
using Newtonsoft.Json;

class UserCommands
{
    public static CommandResponse GetUserList(CommandRequest req)
    {
        try
        {

            // Three positional parameters are required: keyword, page number and page size. For
            // example, ["smith","2","20"] asks for page 2 of 20 users matching "smith".
            if (req.Parameters.Length < 3)
            {
                throw new Exception("Invalid parameter for Users.GetList");
            }

            string keyword = req.Parameters[0];

            // int.Parse throws FormatException for text such as "abc" and OverflowException for
            // out-of-range digits. Either becomes a failure response through the catch.
            int pageNo = int.Parse(req.Parameters[1]);

            int pageSize = int.Parse(req.Parameters[2]);
            
            var result = UserProvider.GetUsers(keyword, pageNo, pageSize);

            String strList = Newtonsoft.Json.JsonConvert.SerializeObject(result);

            return new CommandResponse()
            {
                Command = req.Command,
                Success = true,
                ResponseBody = strList
            };
        }
        catch (Exception ex)
        {
            return new CommandResponse()
            {
                Command = req.Command,
                Success = false,
                ResponseBody = ex.Message
            };
        }
    }

    public static CommandResponse CreateUser(CommandRequest req)
    {
        SmtpSessionLogger log = ThreadLogManager.StartDefaultSession();
        try
        {
            log.LogDebug("User.Create command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("Invalid parameter for CreateUser");
            }

            string jsonStr = req.Parameters[0];
   
            // Unparsable JSON makes the deserializer throw, and its message becomes the failure
            // body.
            UserConfig userConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<UserConfig>(jsonStr);
            
            // The existence check runs before AddUser, so a duplicate name fails with a readable
            // message naming the user.
            if(UserProvider.GetUser(userConfig.User) != null)
            {
                throw new Exception(String.Format("User {0} has been existed!", userConfig.User));
            }
            
            var result = UserProvider.AddUser(userConfig);

            // The response returns AddUser's result, indented, rather than the submitted config.
            String userJsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(result, Formatting.Indented);
            
            log.LogDebug("User created.");
            // Only the user name is logged, not the serialized user object.
            log.LogInfo(userConfig.User);
            ThreadLogManager.RemoveThreadSession();

            return new CommandResponse()
            {
                Command = req.Command,
                Success = true,
                ResponseBody = userJsonStr
            };
        }
        catch (Exception ex)
        {
            // The full exception is passed to the logger here, where the send-connector handlers
            // log only ex.Message.
            log.LogError(ex);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse()
            {
                Command = req.Command,
                Success = false,
                ResponseBody = ex.Message
            };
        }

    }



    public static CommandResponse GetUser(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            { 
                throw new Exception("No user specified!");
            }

            string id = req.Parameters[0];
            
            var result = UserProvider.GetUser(id);

            // A null lookup is turned into an exception, so an unknown user comes back as a
            // failure naming the id rather than as a JSON "null" body.
            if (result == null)
            {
                throw new Exception(string.Format("User: {0} not found!", id));  
            }

            string strResult = Newtonsoft.Json.JsonConvert.SerializeObject(result);
            
            return new CommandResponse()
            {
                Command = req.Command,
                Success = true,
                ResponseBody = strResult
            };
        }
        catch (Exception ex)
        {
            return new CommandResponse()
            {
                Command = req.Command,
                Success = false,
                ResponseBody = ex.Message
            };
        }
    }

    
    public static CommandResponse UpdateUser(CommandRequest req)
    {
        SmtpSessionLogger log = ThreadLogManager.StartDefaultSession();
        try
        {
            log.LogDebug("User.Set command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No user configuration specified!");
            }

            string param = req.Parameters[0];

            // The user to update must be identified inside the JSON config; no separate id
            // parameter is read.
            UserConfig config = JsonConvert.DeserializeObject<UserConfig>(param);

            UserProvider.UpdateUser(config);

            log.LogDebug("User updated.");

            ThreadLogManager.RemoveThreadSession();
            
            // The response echoes the deserialized input config, not a value read back from
            // UserProvider.
            return new CommandResponse()
            {
                Command = req.Command,
                Success = true,
                ResponseBody = JsonConvert.SerializeObject(config)
            };
        }
        catch (Exception ex)
        {
            log.LogError(ex);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse()
            {
                Command = req.Command,
                Success = false,
                ResponseBody = ex.Message
            };
        }
    }


    public static CommandResponse DeleteUser(CommandRequest req)
    {
        SmtpSessionLogger log = ThreadLogManager.StartDefaultSession();

        try
        {
            log.LogDebug("User.Delete command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No user specified!");
            }

            string id = req.Parameters[0];

            // The id is logged before removal, so a failed delete still leaves a record of which
            // user was targeted.
            log.LogDebug(string.Format("Deleting {0} ...", id));
            UserProvider.RemoveUser(id);

            log.LogDebug("User deleted.");

            ThreadLogManager.RemoveThreadSession();

            // No ResponseBody is set on success; the Success flag alone reports the deletion.
            return new CommandResponse()
            {
                Command = req.Command,
                Success = true
            };
        }
        catch (Exception ex)
        {
            log.LogError(ex);

            ThreadLogManager.RemoveThreadSession();

            return new CommandResponse()
            {
                Command = req.Command,
                Success = false,
                ResponseBody = ex.Message
            };
        }
    }


    public static CommandResponse GetUserCount(CommandRequest req)
    {
        SmtpSessionLogger log = ThreadLogManager.StartDefaultSession();

        try
        {
            log.LogDebug("Users.GetCount command received.");

            // The keyword is required, so an empty parameter array fails.
            if (req.Parameters.Length < 1)
            {
                throw new Exception("Invalid parameter for Users.GetCount");
            }

            string keyword = req.Parameters[0];
            
            // The count is cast to int and formatted as plain decimal text rather than JSON, e.g.
            // 42 becomes "42".
            int count = (int)UserProvider.GetUserCount(keyword);

            string countStr = string.Format("{0}", count);
            ThreadLogManager.RemoveThreadSession();


            return new CommandResponse() 
            {
                Command = req.Command, 
                Success = true, 
                ResponseBody = countStr
            };
        }
        catch (Exception ex)
        {
            // This failure path releases the session without logging the error, unlike the other
            // logging handlers in this file.
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse()
            {
                Command = req.Command,
                Success = false,
                ResponseBody = ex.Message
            };
        }
    }


    public static CommandResponse ChangeUserPassword(CommandRequest req)
    {
        SmtpSessionLogger log = ThreadLogManager.StartDefaultSession();

        try
        {
            log.LogDebug("User.ChangePassword command received.");
            // Two parameters are required: the user name, then the new password.
            if (req.Parameters.Length < 2)
            {
                throw new Exception("Invalid parameter for User.ChangePasssword");
            }

            string user = req.Parameters[0];

            string password = req.Parameters[1];

            // ChangePassword reports failure through its bool result, which is turned into an
            // exception naming the user.
            if (!UserProvider.ChangePassword(user, password))
            {
                throw new Exception(String.Format("Failed to change password of user: {0}", user));
            }

            // Only the user name appears in the log; the new password is never written to it.
            log.LogDebug(String.Format("The password of user: {0} has been changed.", user));
            
            ThreadLogManager.RemoveThreadSession();
            
            return new CommandResponse()
            {
                Command = req.Command,
                Success = true
            };
        }
        catch (Exception ex)
        {
            log.LogError(ex);
            ThreadLogManager.RemoveThreadSession();

            return new CommandResponse()
            {
                Command = req.Command,
                Success = false,
                ResponseBody = ex.Message
            };
        }
    }


}
