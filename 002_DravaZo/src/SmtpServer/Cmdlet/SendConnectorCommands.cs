/*
 * Runs the send-connector admin commands. Each static handler takes a CommandRequest and calls
 * OutboundConnectorManager. Query results are serialized as compact JSON into ResponseBody. For
 * handlers that take a connector, Parameters[0] is its id; Create and Update instead expect a JSON
 * config there. Every failure is raised as an Exception inside the try. The catch turns it into a
 * Success=false response whose body is the exception message, so no handler lets an exception
 * escape. The pause, resume, delete, create and update handlers open a thread log session before
 * the try and release it on both the success and failure paths.
 */
using System;
using DravaZo.Cmdlet;
using Newtonsoft.Json;
using DravaZo.Outbound;

/// <summary>
/// All handlers are static and keep no state between calls, so they can be invoked in any order.
/// </summary>
class SendConnectorCommands
{
    /// <summary>
    /// Reads no parameters, so an empty Parameters array cannot make it fail; only the manager call
    /// or serialization can.
    /// </summary>
    public static CommandResponse GetSendConnectors(CommandRequest req)
    {
        try
        {
            var list = OutboundConnectorManager.GetAllConnectorStatuses();

            string strList = Newtonsoft.Json.JsonConvert.SerializeObject(list);
            
            return new CommandResponse() 
            { 
                Command = req.Command, 
                Success = true, 
                ResponseBody = strList
            };
        }
        catch (Exception ex)
        {
            // The request's Command is echoed even on failure, so the caller can match the error
            // to the request it sent.
            return new CommandResponse()
            {
                Command = req.Command,
                Success = false,
                ResponseBody = ex.Message
            };
        }
    }

    /// <summary>
    /// Only the first parameter is used as the id, so for Parameters ["c1","x"] the lookup is for
    /// "c1" and "x" is ignored.
    /// </summary>
    public static CommandResponse GetSendConnector(CommandRequest req)
    {
        try
        {
            // Checking Length before indexing turns an empty array into a readable failure message
            // instead of an IndexOutOfRangeException text. A null Parameters array would raise
            // NullReferenceException here, which the catch also returns as a failure.
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No Send Connector Id specified!");
            }

            var result = OutboundConnectorManager.GetConnectorStatus(req.Parameters[0]);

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

    public static CommandResponse ResumeSendConnector(CommandRequest req)
    {
        // The session is started outside the try so `log` is still in scope in the catch, which
        // logs the error before releasing the session.
        SmtpSessionLogger log = ThreadLogManager.StartDefaultSession();
        try
        {
            log.LogDebug("SendConnector.Resume command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No Send Connector Id specified!");
            }

            // The returned status, not an exception, tells whether the resume took effect.
            OutboundConnectorStatus status = OutboundConnectorManager.ResumeConnector(req.Parameters[0]);
            
            // If the connector still reports paused, its Status text becomes the failure message,
            // so the caller sees the manager's own explanation.
            if (status.IsPaused)
            {
                throw new Exception(status.Status);
            }

            // The same indented JSON is written to the log and returned, so the log entry matches
            // what the caller received.
            string strResult = JsonConvert.SerializeObject(status, Formatting.Indented);
            
            log.LogInfo(strResult);
            
            log.LogDebug("SendConnector resumed.");

            // The session is released before the response is built. The catch releases it again
            // because this line is skipped whenever an earlier step throws.
            ThreadLogManager.RemoveThreadSession();
           
            return new CommandResponse()
            {
                Command = req.Command,
                Success = true,
                ResponseBody = strResult
            };
        }
        catch (Exception ex)
        {
            log.LogError(ex.Message);
            ThreadLogManager.RemoveThreadSession();
            
            return new CommandResponse()
            {
                Command = req.Command,
                Success = false,
                ResponseBody = ex.Message
            };
        }
    }


    /// <summary>
    /// On success the response carries no ResponseBody; only Success tells the caller the delete
    /// went through.
    /// </summary>
    public static CommandResponse DeleteSendConnector(CommandRequest req)
    {
        SmtpSessionLogger log = ThreadLogManager.StartDefaultSession();
        
        try
        {
            log.LogDebug("SendConnector.Delete command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No Send Connector Id specified!");
            }

            // The id is kept in a local so the debug message after removal can name the connector
            // that was deleted.
            string id = req.Parameters[0];
            
            // RemoveConnector's outcome is judged only by whether it throws; nothing it returns is
            // inspected.
            OutboundConnectorManager.RemoveConnector(id); 

            log.LogDebug(string.Format("SendConnector {0} deleted.", id));

            ThreadLogManager.RemoveThreadSession();
            
            return new CommandResponse()
            {
                Command = req.Command,
                Success = true
            };
        }
        catch (Exception ex)
        {
            log.LogError(ex.Message);

            ThreadLogManager.RemoveThreadSession();
            
            return new CommandResponse()
            {
                Command = req.Command,
                Success = false,
                ResponseBody = ex.Message
            };
        }
    }

    /// <summary>
    /// Works like ResumeSendConnector with the test inverted: the call succeeds only if the
    /// returned status reports the connector paused.
    /// </summary>
    public static CommandResponse PauseSendConnector(CommandRequest req)
    {
        SmtpSessionLogger log = ThreadLogManager.StartDefaultSession();

        try
        {
            log.LogDebug("SendConnector.Pause command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No Send Connector Id specified!");
            }

            OutboundConnectorStatus status = OutboundConnectorManager.PauseConnector(req.Parameters[0]);

            // A status that is still not paused means the pause did not take effect, and its
            // Status text becomes the error returned to the caller.
            if (!status.IsPaused)
            {
                throw new Exception(status.Status);
            }

            // The indented form is used for the log and the response alike, unlike the compact
            // JSON of the read-only queries.
            string strResult = JsonConvert.SerializeObject(status, Formatting.Indented);
            log.LogInfo(strResult);

            log.LogDebug("SendConnector paused.");

            ThreadLogManager.RemoveThreadSession();

            return new CommandResponse()
            {
                Command = req.Command,
                Success = true,
                ResponseBody = strResult
            };

        }
        catch (Exception ex)
        {
            log.LogError(ex.Message);

            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse()
            {
                Command = req.Command,
                Success = false,
                ResponseBody = ex.Message
            };
        }

    }

    /// <summary>
    /// Here Parameters[0] is a whole connector configuration in JSON, not an id, so the guard's
    /// message names a configuration.
    /// </summary>
    public static CommandResponse CreateSendConnector(CommandRequest req)
    {
        SmtpSessionLogger log = ThreadLogManager.StartDefaultSession();
        try
        {
            log.LogDebug("SendConnector.Create command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No Send Connector configuration specified!");
            }

            string param = req.Parameters[0];

            // Malformed JSON makes JsonConvert throw, and the catch returns that parser message as
            // the failure body.
            OutboundConfig config = JsonConvert.DeserializeObject<OutboundConfig>(param);

            
            // What is serialized back is AddConnector's result, not the input config, so the
            // caller sees the connector as the manager stored it.
            var result = OutboundConnectorManager.AddConnector(config);

            string strResult = JsonConvert.SerializeObject(result, Formatting.Indented);
            
            log.LogInfo(strResult);

            log.LogDebug("SendConnector created.");

            ThreadLogManager.RemoveThreadSession();
            
            return new CommandResponse()
            {
                Command = req.Command,
                Success = true,
                ResponseBody = strResult
            };
        }
        catch (Exception ex)
        {
            log.LogError(ex.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse()
            {
                Command = req.Command,
                Success = false,
                ResponseBody = ex.Message
            };
        }

    }

    /// <summary>
    /// Same flow as CreateSendConnector, but the parsed config goes to UpdateConnector. Any
    /// connector id must come from inside the JSON, since no separate id parameter is read.
    /// </summary>
    public static CommandResponse UpdateSendConnector(CommandRequest req)
    {
        SmtpSessionLogger log = ThreadLogManager.StartDefaultSession();
        try
        {
            log.LogDebug("SendConnector.Set command received.");

            if (req.Parameters.Length == 0)
            {
                throw new Exception("No Send Connector configuration specified!");
            }

            string param = req.Parameters[0];
        
            OutboundConfig config = JsonConvert.DeserializeObject< OutboundConfig>(param);

            // As with create, the manager's returned value is what the caller receives and what
            // gets logged.
            var result = OutboundConnectorManager.UpdateConnector(config);

            string strResult = JsonConvert.SerializeObject(result, Formatting.Indented);
            log.LogInfo(strResult);

            log.LogDebug("SendConnector updated.");

            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse()
            {
                Command = req.Command,
                Success = true,
                ResponseBody = strResult
            };
        }
        catch (Exception ex)
        {
            log.LogError(ex.Message);
            ThreadLogManager.RemoveThreadSession();
            return new CommandResponse()
            {
                Command = req.Command,
                Success = false,
                ResponseBody = ex.Message
            };
        }
    }






    /// <summary>
    /// Read-only queries like this one open no log session, so their failures reach only the
    /// caller, never the log.
    /// </summary>
    public static CommandResponse GetSendConnectorStatistic(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            { 
                throw new Exception("No send connector id specified!");
            }

            // Only the id in Parameters[0] is used; the statistics object is serialized compactly.
            var result = OutboundConnectorManager.GetStatistics(req.Parameters[0]);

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


    /// <summary>
    /// Changes connector state yet opens no log session, so neither a reset nor a failure leaves a
    /// log entry.
    /// </summary>
    public static CommandResponse ResetSendConnectorStatistic(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No send connector id specified!");
            }

            OutboundConnectorManager.ResetStatistics(req.Parameters[0]);

            

            // Success is signalled with an explicit empty body, where DeleteSendConnector leaves
            // ResponseBody unset.
            return new CommandResponse()
            {
                Command = req.Command,
                Success = true,
                ResponseBody = string.Empty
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


    /// <summary>
    /// Same guard-fetch-serialize shape as the other queries, returning the manager's
    /// server-connection data for the connector in Parameters[0].
    /// </summary>
    public static CommandResponse GetSendConnectorServerConnections(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No send connector id specified!");
            }

            var result = OutboundConnectorManager.GetServerConnections(req.Parameters[0]);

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


    /// <summary>
    /// Like the server-connection query, but the result comes from GetDomainConnections.
    /// </summary>
    public static CommandResponse GetSendConnectorDomainConnections(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No send connector id specified!");
            }

            var result = OutboundConnectorManager.GetDomainConnections(req.Parameters[0]);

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


    /// <summary>
    /// Returns the per-server connection rates as compact JSON, or the exception message on
    /// failure.
    /// </summary>
    public static CommandResponse GetSendConnectorServerConnectionRate(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No send connector id specified!");
            }

            var result = OutboundConnectorManager.GetServerConnectionRates(req.Parameters[0]);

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

    /// <summary>
    /// Domain-level counterpart of the server connection-rate query, with the same single-id guard.
    /// </summary>
    public static CommandResponse GetSendConnectorDomainConnectionRate(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No send connector id specified!");
            }

            var result = OutboundConnectorManager.GetDomainConnectionRates(req.Parameters[0]);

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

    /// <summary>
    /// Returns per-server message rates for the connector named in Parameters[0].
    /// </summary>
    public static CommandResponse GetSendConnectorServerMessageRate(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No send connector id specified!");
            }

            var result = OutboundConnectorManager.GetServerMessageRates(req.Parameters[0]);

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

    /// <summary>
    /// Domain-level counterpart of the server message-rate query.
    /// </summary>
    public static CommandResponse GetSendConnectorDomainMessageRate(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No send connector id specified!");
            }

            var result = OutboundConnectorManager.GetDomainMessageRates(req.Parameters[0]);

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



    /// <summary>
    /// Serializes the connector's conversation object as is; its shape is whatever GetConversation
    /// returns.
    /// </summary>
    public static CommandResponse GetSendConnectorConversation(CommandRequest req)
    {
        try
        {
            if (req.Parameters.Length == 0)
            {
                throw new Exception("No send connector id specified!");
            }

            var result = OutboundConnectorManager.GetConversation(req.Parameters[0]);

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

}
