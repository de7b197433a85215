namespace ici
{
  public class usercmd
  {
    public struct response
    {
      public string reply;
      public int result;
      public override string ToString()
      {
        return result.ToString() + " => " + reply;
      }

    }


    public static usercmd.response execute(IciNode node, string usercmd)
    {
      object[] args = { (byte)3, usercmd };
      object result = new response();
      string emsg = cmd.execute(node, cmd.command.usercmd, args, ref result);
      response res = (response)result;
      if (emsg != null)
      {
        res.result = -1;
        res.reply = emsg;
      }
      return res;
    }
    public enum result
    {
      error = -1,
      ok = 0 /* success */,
      cmd_not_found = 1 /* command name not found, call terminated */,
      param_missing = 2 /* needed param not given, call terminated */,
      param_illegal = 3 /* illegal param, call terminated */,
      dependent_start = 4 /* multiple start of dependent flow, call ignored */,
      file_not_found = 5 /* a file needed, for execution was not found, call terminated */,
    };
  }
}
