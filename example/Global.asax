<%@ Application Language="C#" %>
<%@ Import Namespace="com.alrato.zalrilor.FrameWork" %>
<script runat="server">
    // Every request is screened before it is served; a hit is refused and reported in the background.
    protected void Application_BeginRequest(object sender, EventArgs e)
    {
        if (DangerousOperateHelper.SafetyCheck())
        {
            Response.StatusCode = 403;
            Response.Write("Request refused.");
            CompleteRequest();
        }
    }
</script>
