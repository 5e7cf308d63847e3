Stubs.Device.Phone.Install();
