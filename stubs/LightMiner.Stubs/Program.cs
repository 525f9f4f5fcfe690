// Stand-ins for what this machine lacks:
//   service <folder>              the online service: serves the folder over HTTPS on 127.0.0.1
//   node <loopback-ip> <hostname> one rig running the LAN agent, with its own state
using LightMiner.Stubs;
using Microsoft.Extensions.Hosting;

switch (args)
{
    case ["service", var folder]:
        await using (var service = await OnlineServiceStub.StartAsync(folder, OnlineServiceStub.DefaultPort))
        {
            Console.WriteLine($"在 https://127.0.0.1:{OnlineServiceStub.DefaultPort}/ 提供 {folder}；证书：{OnlineServiceStub.CertificatePath(folder)}");
            await service.WaitForShutdownAsync();
        }
        break;
    case ["node", var ip, var hostname]:
        await using (var node = await LanNodeStub.StartAsync(ip, hostname))
        {
            Console.WriteLine($"矿机 {hostname} 在 {ip} 上应答局域网群控。");
            await node.WaitForShutdownAsync();
        }
        break;
    default:
        Console.Error.WriteLine("用法：service <目录> | node <回环地址> <主机名>");
        return 2;
}
return 0;
